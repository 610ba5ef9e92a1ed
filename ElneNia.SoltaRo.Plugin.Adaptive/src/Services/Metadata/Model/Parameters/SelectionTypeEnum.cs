/*
 * None is -1, EntireHierarchy 0, InputItemsOnly 2, and Depth 3.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;

public enum SelectionTypeEnum
{
    None = -1,
    EntireHierarchy,
    InputItemsOnly = 2,
    Depth,
}
