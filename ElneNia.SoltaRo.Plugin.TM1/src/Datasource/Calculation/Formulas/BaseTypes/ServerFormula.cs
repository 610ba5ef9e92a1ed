/*
 * Base parse for formulas that take a server name as the first parameter; an empty list throws,
 * and the text is passed to CheckValidStrings.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// Base formula class with the param list of server
    /// </summary>
    internal abstract class ServerFormula : TM1FormulaRequest, IHaveServer
    {
        public string Server { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            // Only the presence of the server is checked here; this method does not reject extra
            // parameters.
            if (parameters.Count < 1) { throw new MissingParametersException("Server"); }

            Server = parameters[0]?.ToString();

            CheckValidStrings(nameof(Server), Server);

        }
    }
}
