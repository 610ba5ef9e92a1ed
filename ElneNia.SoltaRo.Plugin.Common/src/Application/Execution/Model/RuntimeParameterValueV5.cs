/*
 * Holds one job-level parameter by name, with its values and display texts; SetWorksheetOrder
 * reads these values.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class RuntimeParameterValueV5
{
    public string Name { get; set; }
    public string CustomPropertyLocation { get; set; }
    public List<string> Values { get; set; } = [];
    public List<string> Displays { get; set; } = [];
}
