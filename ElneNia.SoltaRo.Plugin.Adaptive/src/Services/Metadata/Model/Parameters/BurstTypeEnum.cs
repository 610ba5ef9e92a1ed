/*
 * Burst kinds; Attribute is fixed at 3, so the value 2 has no name.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;

public enum BurstTypeEnum
{
    None = 0,
    Manual,
    [Display(Name = "Attribute")]
    Attribute = 3
}
