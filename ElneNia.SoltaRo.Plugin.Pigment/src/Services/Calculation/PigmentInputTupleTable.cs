/*
 * Turns evaluated input formulas into input tuple log rows, one row per formula in list order.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Data;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation
{
    public class PigmentInputTupleTable
    {
        public List<IInputTupleLog> InputTuples { get; set; } = new List<IInputTupleLog>();

        internal void SetTuples(List<PIGMENTINPUTFormula> formulas, IPigmentDataProvider dataProvider)
        {
            foreach (var formula in formulas)
            {
                // Each row gets its own pair of dictionaries, and both are stored empty.
                var info = new Dictionary<string, string>();
                var tuple = new Dictionary<string, string>();
                InputTuples.Add(new InputTupleLog
                {
                    File = "", Sheet = formula.Location.SheetName, Row = formula.Location.RowNumber + 1, Column = formula.Location.ColNumber + 1,
                    TrackingId = "", Status = formula.IsSuccess ? "Success" : "Error", ErrorMessage = formula.Exception?.Message, Value = formula.InputValue?.ToString(),
                    InfoParts = info, TupleParts = tuple
                });
            }
        }
    }
}
