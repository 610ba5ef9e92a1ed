using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint;

/// <summary>
/// For a given slide destination, carries the list of reports/sheets destined for the slide, parsed from slide alt-text
/// </summary>
public class PowerPointExcelSheetReference
{
    public string ReportName { get; }
    public string OriginalSheetName { get; }
    public string SheetSetId { get; }
    public string ReportAndSheetName => ReportName + "." + OriginalSheetName; 

    public List<PowerPointExcelSheetInstance> WorksheetInstances { get; set; } = new List<PowerPointExcelSheetInstance>();

    /// <summary>
    /// Identified by report and original sheet name; WorksheetInstances starts empty and is filled
    /// once the matching sheets are known.
    /// </summary>
    public PowerPointExcelSheetReference(string reportName, string originalSheetName, string sheetSetId)
    {
        ReportName = reportName;
        OriginalSheetName = originalSheetName;
        SheetSetId = sheetSetId;
    }
}
