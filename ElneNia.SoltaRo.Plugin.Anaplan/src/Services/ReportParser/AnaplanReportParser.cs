using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.ReportParser.Model;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.ReportParser;

/// <summary>
/// Reads the views that the add-in placed in a workbook.
/// </summary>
public static class AnaplanReportParser
{
    /// <summary>
    /// Any failure is rethrown as one Exception with the cause kept as InnerException.
    /// </summary>
    public static AnaplanReport ParseReportSpec(Workbook workbook)
    {
        try
        {
            return new AnaplanReport(workbook);
        }
        catch (Exception e)
        {
            throw new Exception("Failed to parse Anaplan report spec", e);
        }
    }
}
