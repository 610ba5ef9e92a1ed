/*
 * Spreadsheet formula HSLABEL that takes exactly two arguments, a connection name and a dimension,
 * and evaluates to the dimension argument as text; for HSLABEL("Conn","Entity") the value is
 * Entity. Passing fewer or more than two arguments throws before any value is set.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Oracle.Datasource.Calculation.Formulas
{
    public class HsLabelFormula : FormulaRequest
    {
        public override string FormulaNames => "HSLABEL";

        public string ConnectionName { get; set; }
        public string Dimension { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count < 2)
            {
                throw new TooFewParametersException(2);
            }

            if (parameters.Count > 2)
            {
                throw new TooManyParametersException(2);
            }

            // A null argument becomes a null string instead of throwing.
            ConnectionName = parameters[0]?.ToString();
            Dimension = parameters[1]?.ToString();
        }

        public override void Evaluate()
        {
            SetValue(Dimension);
        }
    }
}
