/*
 * Base for formulas whose server argument is optional: Server gets the first parameter's text, or
 * an empty string when no parameter is given.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    internal abstract class NotRequiredServerFormula : TM1FormulaRequest, IHaveNotRequiredServer
    {
        public string Server { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            Server = parameters.Count > 0 ? parameters[0]?.ToString() : "";
        }
    }
}
