/*
 * Three view modes for a contribution; None is the default enum value.
 */
namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;

public enum ContributionViewModeEnum
{
    None,
    ViewOnly,
    AllowEditing
}
