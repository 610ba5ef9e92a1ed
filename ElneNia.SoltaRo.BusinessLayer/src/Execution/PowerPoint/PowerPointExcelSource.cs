using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint;

/// <summary>
/// For a given result file, a list of all worksheets it contains, to be reconciled with sheets referenced via slide alt-text
/// </summary>
public class PowerPointExcelSource
{
    public string Title { get; set; }
    public Workbook Workbook { get; set; }

    // Key is original sheet name, value is the name of this sheet in the report file
    public Dictionary<string, List<string>> SheetMap { get; set; } = new();

    /// <summary>
    /// Loads the output workbook and indexes its sheets by the original sheet name stamped in the
    /// custom properties.
    /// </summary>
    public PowerPointExcelSource(OutputFile outputFile)
    {
        Title = outputFile.Title;
        Workbook = AsposeUtils.LoadFromStream(outputFile.OutputFileStream);

        // Build the SheetMap
        foreach (var worksheet in Workbook.Worksheets)
        {
            var originalReportName = worksheet.CustomProperties["RW_ORIGINAL_REPORTNAME"]?.Value;
            var originalSheetName = worksheet.CustomProperties["RW_ORIGINAL_SHEETNAME"]?.Value;

            // Sheets lacking the original sheet name property are left out of the map, so alt text
            // cannot link them.
            if (originalSheetName != null)
            {
                if (!SheetMap.ContainsKey(originalSheetName))
                    SheetMap[originalSheetName] = new List<string>();

                // One original sheet can yield several report sheets, for example one per
                // sheet-set value, so every name is kept in sheet order.
                SheetMap[originalSheetName].Add(worksheet.Name);
            }
        }
    }
}
