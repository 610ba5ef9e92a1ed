/*
 * Links a runtime worksheet to an Aspose.Cells Worksheet, tags that sheet with a newly created id,
 * and holds the sheet's current run order.
 */
using Aspose.Cells;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

public class RuntimeWorksheetState
{
    public string WorksheetId { get; set; }

    public string OutputParentBookmarkName { get; set; }

    public string SourceWorksheetName { get; set; }

    public Worksheet WorksheetRef { get; private set; }

    public int RuntimeIndexOrder { get; set; }

    public void SetWorksheetRef(Worksheet sourceWorksheet)
    {
        WorksheetRef = sourceWorksheet;

        WorksheetId = Utility.CreateId();

        // The id is written into the sheet's custom properties under RW_WORKSHEETID, so the sheet
        // carries the same id as this state.
        WorksheetRef.CustomProperties.Add("RW_WORKSHEETID", WorksheetId);
    }

    public void CleanUpExecutionReferences()
    {
        WorksheetRef = null;
    }
}
