/*
 * Describes one field axis of an input crosstab: its kind, field name, zero-based row and column,
 * the reference text it came from, and a printable location.
 */
using Aspose.Cells;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;

public class CrosstabAxis
{
    public CrosstabAxisTypeEnum AxisType { get; set; }
    public string FieldName { get; set; }
    public int RowNumber { get; set; }
    public int ColNumber { get; set; }
    public string Reference { get; set; }
    public string Location { get; set; }
    public string Sheet { get; set; }

    /// <summary>
    /// Parses an A1-style address into zero-based indices; Sheet stays null and Location is the
    /// address as passed, e.g. "C4" gives row 3, column 2.
    /// </summary>
    public CrosstabAxis(CrosstabAxisTypeEnum axisType, string cellAddress, string reference, string fieldName)
    {
        CellsHelper.CellNameToIndex(cellAddress, out var r, out var c);
        AxisType = axisType;
        FieldName = fieldName;
        RowNumber = r;
        ColNumber = c;
        Reference = reference;
        Location = cellAddress;
    }

    /// <summary>
    /// Takes the area's top-left cell and sheet, and builds a quoted, sheet-qualified Location,
    /// e.g. sheet Data, row 0, column 1 gives 'Data'!B1.
    /// </summary>
    public CrosstabAxis(CrosstabAxisTypeEnum axisType, ReferredArea inputCell, string reference, string fieldName)
    {
        AxisType = axisType;
        FieldName = fieldName;
        RowNumber = inputCell.StartRow;
        ColNumber = inputCell.StartColumn;
        Reference = reference;
        Sheet = inputCell.SheetName;
        Location = $"'{Sheet}'!{CellsHelper.CellIndexToName(RowNumber, ColNumber)}";
    }
}
