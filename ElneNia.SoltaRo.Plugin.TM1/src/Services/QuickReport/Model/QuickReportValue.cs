/*
 * Holds one data cell's sheet position and value. Invalid marks cells whose row or column tuple
 * failed validation.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportValue
{
    public QuickReportValue(int addressRow, int addressCol, object initialValue, bool isInvalid = false)
    {
        CellAddressRow = addressRow;
        CellAddressCol = addressCol;
        Value = initialValue;
        Invalid = isInvalid;
    }

    /// <summary>
    /// Compared with the range start plus the tuple index when cells are marked invalid.
    /// </summary>
    public int CellAddressRow { get; set; }
    public int CellAddressCol { get; set; }

    public bool Invalid { get; set; }

    public object Value { get; set; }
}
