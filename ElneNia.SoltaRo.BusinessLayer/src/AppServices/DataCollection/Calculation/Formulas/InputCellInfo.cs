/*
 * Records one cell of an input range with the crosstab field values that identify it, plus a Tuple
 * key made by joining those values.
 */
using Aspose.Cells;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;

public class InputCellInfo
{
    public int InputRow { get; set; }
    public int InputCol { get; set; }
    public object InputValue { get; set; }
    public string FormName { get; set; }

    public List<string> FieldNames { get; set; }
    public List<string> FieldValues { get; set; }
    public string CellName { get; set; }
    public string Tuple { get; set; }

    /// <summary>
    /// InputRow and InputCol are absolute, the range start plus the offsets, while the value is
    /// read at the offsets within the range; start B2 with offsets (1,1) gives C3. Tuple skips null
    /// values and joins the rest with "####", so ["North", null, "Q1"] becomes "North####Q1".
    /// </summary>
    public InputCellInfo(string formName, ReferredArea inputCell, int rOffset, int cOffset, List<string> fieldNames, List<string> fieldValues)
    {
        FormName = formName;
        InputRow = inputCell.StartRow + rOffset;
        InputCol = inputCell.StartColumn + cOffset;
        InputValue = inputCell.GetValue(rOffset, cOffset);
        CellName = $"'{inputCell.SheetName}'!{CellsHelper.CellIndexToName(InputRow, InputCol)}";
        FieldNames = fieldNames;
        FieldValues = fieldValues;
        Tuple = FieldValues.Where(x => x != null).Select(x => x.ToString()).ToDelimitedList("####");
    }

    /// <summary>
    /// For a value already known: the address is parsed into zero-based indices, CellName keeps the
    /// address as passed with no sheet added, and Tuple joins the field values with "####".
    /// </summary>
    public InputCellInfo(string formName, string sheetName, string cellAddress, object inputValue, List<string> fieldNames, List<string> fieldValues)
    {
        CellsHelper.CellNameToIndex(cellAddress, out var r, out var c);
        FormName = formName;
        InputRow = r;
        InputCol = c;
        InputValue = inputValue;
        CellName = cellAddress;
        FieldNames = fieldNames;
        FieldValues = fieldValues;
        Tuple = FieldValues.Select(x => x.ToString()).ToDelimitedList("####");
    }
}
