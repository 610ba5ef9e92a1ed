/*
 * Element security scopes numbered 0 to 3, each with a Display name. None, ElementOnly and
 * ElementAndDecendants are aliases that hold the same numbers as NoAccess, SingleElement and
 * ElementAndDescendants.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model
{
    public enum ElementSecurityTypeEnum
    {
        [Display(Name = "None")] NoAccess,
        [Display(Name = "This Item")] SingleElement,
        [Display(Name = "This Item + Children")] ElementAndChildren,
        [Display(Name = "This Item + Descendants")] ElementAndDescendants,
        // The access rules dialog's names for the same types.
        None = NoAccess,
        ElementOnly = SingleElement,
        ElementAndDecendants = ElementAndDescendants,
    }
}
