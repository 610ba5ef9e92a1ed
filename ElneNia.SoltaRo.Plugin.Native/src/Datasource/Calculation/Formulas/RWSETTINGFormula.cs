using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.Formulas
{
    /// <summary>
    /// RWSETTING(name,value)
    /// a named setting the author places in the workbook for the calculation services to read,
    /// i.e. RWSETTING("Pause",5); the cell shows the value
    /// </summary>
    class RWSETTINGFormula : FormulaRequest
    {
        public override string FormulaNames => "RWSETTING";

        public string Name { get; set; }

        public string Value { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            if (parameters.Count > 2)
            {
                throw new TooManyParametersException(2);
            }

            if (parameters.Count < 2)
            {
                throw new TooFewParametersException(2);
            }

            Name = parameters[0]?.ToString() ?? string.Empty;
            Value = parameters[1]?.ToString();
        }

        public override void Evaluate()
        {
            SetValue(Value);
        }
    }
}
