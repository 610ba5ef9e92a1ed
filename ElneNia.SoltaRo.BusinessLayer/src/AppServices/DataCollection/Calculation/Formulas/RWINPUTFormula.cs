/*
 * Implements RW_INPUT, which marks a range of cells as form input and, while parsing, reads the
 * workbook to tag each cell with field values found on named axes. ParseParameters builds Axes
 * from field-name and range pairs, then walks every cell of the input range and records an
 * InputCellInfo with the values read from each axis; Evaluate only returns an empty string.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Calculation.Formulas;

public class RWINPUTFormula : FormulaRequest
{
    public override string FormulaNames => "RW_INPUT";

    public string FormName { get; set; }
    public List<string> FieldNames { get; set; }
    public string InputRangeAddress { get; set; }
    public List<InputCellInfo> InputCells { get;  set; } = new();
    public List<CrosstabAxis> Axes { get; set; } = new();

    public RWINPUTFormula() { }

    public override void ParseParameters(List<object> parameters)
    {
        // At least the input range and the form name are needed; field name and axis range pairs
        // follow.
        if (parameters.Count < 2) throw new TooFewParametersException(2);

        // Taken from ParameterObjects because a ReferredArea is required for the cell walk below.
        var inputRange = ParameterObjects[0] as ReferredArea;
        if (inputRange == null) throw new Exception("Input cell is not a cell reference");

        // Input
        FormName = parameters[1]?.ToString();
        var ranges = new List<ReferredArea>();
        var addresses = new List<string>();
        FieldNames = new List<string>();
        // Arguments from index 2 are read in pairs, name then range; a trailing name with no range
        // is dropped by the break, so 5 parameters give just one pair.
        for (int i = 2; i < parameters.Count; i += 2)
        {
            if (i + 1 > parameters.Count - 1) break;
            FieldNames.Add(parameters[i]?.ToString());
            ranges.Add(ParameterObjects[i + 1] as ReferredArea);
            // Keeps the argument's formula text, which becomes the axis Reference.
            addresses.Add(ParameterFormulas[i + 1]);
        }

        // Axes
        Axes = new List<CrosstabAxis>();
        // If any axis argument is not a cell reference, parsing ends here with no axes, no input
        // cells and no InputRangeAddress.
        if (ranges.Any(x => x == null)) return;
        Axes = new List<CrosstabAxis>();
        for (int i = 0; i < ranges.Count; i++)
        {
            var fieldName = FieldNames[i];
            var range = ranges[i];
            // A whole-column axis adds one entry, pointing at the range's first column.
            if (AsposeUtils.IsEntireColumn(range))
            {
                for (int r = range.StartColumn; r < range.StartColumn + 1; r++)
                {
                    Axes.Add(new CrosstabAxis(CrosstabAxisTypeEnum.Column, range, addresses[i], fieldName));
                }
            }
            else if (AsposeUtils.IsEntireRow(range))
            {
                // A whole-row axis adds one entry, pointing at the range's first row.
                for (int c = range.StartRow; c < range.StartRow + 1; c++)
                {
                    Axes.Add(new CrosstabAxis(CrosstabAxisTypeEnum.Row, range, addresses[i], fieldName));
                }
            }
            else
            {
                Axes.Add(new CrosstabAxis(CrosstabAxisTypeEnum.None, range, addresses[i], fieldName));
            }
        }

        // Both bounds are inclusive, so an input range B2:C3 produces four cells, walked row by
        // row.
        for (int crossTableRow = inputRange.StartRow; crossTableRow < inputRange.EndRow + 1; crossTableRow++)
        {
            for (int crossTableColumn = inputRange.StartColumn; crossTableColumn < inputRange.EndColumn + 1; crossTableColumn++)
            {
                var fields = new List<string>();
                foreach (var axis in Axes)
                {
                    // Field values come from the axis's own sheet: a row axis is read in the
                    // current column, a column axis in the current row, and any other axis at its
                    // fixed cell.
                    if (axis.AxisType == CrosstabAxisTypeEnum.Row) fields.Add(Location.Workbook.Worksheets[axis.Sheet ?? inputRange.SheetName].Cells[axis.RowNumber, crossTableColumn].StringValue);
                    else if (axis.AxisType == CrosstabAxisTypeEnum.Column) fields.Add(Location.Workbook.Worksheets[axis.Sheet ?? inputRange.SheetName].Cells[crossTableRow, axis.ColNumber].StringValue);
                    else fields.Add(Location.Workbook.Worksheets[axis.Sheet ?? inputRange.SheetName].Cells[axis.RowNumber, axis.ColNumber].StringValue);
                }

                // Offsets relative to the range start; InputCellInfo adds them back for the
                // absolute position.
                var inputRow = crossTableRow - inputRange.StartRow;
                var inputCol = crossTableColumn - inputRange.StartColumn;
                InputCells.Add(new InputCellInfo(FormName, inputRange, inputRow, inputCol, FieldNames, fields));
            }
        }
        // Set only when parsing reaches the end.
        InputRangeAddress = AsposeUtils.GetAddress(inputRange);
    }

    public override void Evaluate()
    {
        SetValue(string.Empty);
    }
}
