using Aspose.Slides;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.PowerPoint;

/// <summary>
/// For a given report/sheet destined for a given slide, the sheets mapped and the parameters each needs to run the sheets
/// </summary>
public class PowerPointExcelSheetInstance
{
    public string SheetName { get; }
    public string SheetSetValue { get; }
    public string Parameters { get; }

    /// <summary>
    /// Holds one sheet run for a slide: its name, the sheet-set value and the parameters it was run
    /// with.
    /// </summary>
    public PowerPointExcelSheetInstance(string sheetName, string sheetSetValue, string parameters)
    {
        SheetName = sheetName;
        SheetSetValue = sheetSetValue;
        Parameters = parameters;
    }
}
