/*
 * Holds a global variable's id, name and value, plus a separate OriginalName, all nullable
 * strings.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;

public class GlobalVariableItem
{
    public string? Id { get; set; }
    public string? OriginalName { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
}
