/*
 * Holds one parameter value for a worksheet with its display text and locations; worksheets are
 * matched by Name and Value.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class RuntimeReportParameterV5
{
    public string Name { get; set; }
    public string WorksheetLocation { get; set; }
    public string CustomPropertyLocation { get; set; }
    public string Value { get; set; }
    public string Display { get; set; }
    public bool SourceIsList { get; set; }
}
