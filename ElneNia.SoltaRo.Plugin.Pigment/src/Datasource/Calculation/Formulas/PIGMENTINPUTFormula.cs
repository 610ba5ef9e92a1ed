/*
 * Defines the spreadsheet formula PIGMENTINPUT, which marks an input cell. Parsing records the
 * row, column and current value of the cell given as its first argument, and evaluation writes an
 * empty string as the result. The constructor flags it as an input formula.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Datasource.Calculation.Formulas
{
    public class PIGMENTINPUTFormula : FormulaRequest
    {
        public override string FormulaNames => "PIGMENTINPUT";

        public int InputRow { get; set; }
        public int InputCol { get; set; }
        public object InputValue { get; set; }

        public List<string> Args { get; set; } = new List<string>();

        public PIGMENTINPUTFormula()
        {
            IsInputFormula = true;
        }

        public override void ParseParameters(List<object> parameters)
        {
            // At least one argument is required, or TooFewParametersException is thrown.
            if (parameters.Count < 1) throw new TooFewParametersException(1);

            // The first argument must be a cell or range reference. For a range, only its top-left
            // cell (StartRow, StartColumn, value at offset 0,0) is recorded.
            ReferredArea cell = ((List<object>)ParameterObjects)[0] as ReferredArea;
            if (cell == null) throw new System.Exception("Input cell is not a cell reference");
            InputRow = cell.StartRow;
            InputCol = cell.StartColumn;
            InputValue = cell.GetValue(0, 0);
        }

        public override void Evaluate()
        {
            // The formula yields no value of its own; the result is always an empty string.
            SetValue(string.Empty);
        }
    }
}
