/*
 * Base parse for formulas whose first parameter is a server:dimension reference.
 * Tm1FormulaUtils.ParseServerItem splits it into Server and Dimension, and each blank part adds a
 * warning and stops evaluation.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// Base formula class with the parameter list of server and dimension
    /// </summary>
    internal abstract class ServerDimensionFormula : TM1FormulaRequest, IHaveServer
    {
        public string Dimension { get; set; }
        public string Server { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            // With no parameters nothing is set and nothing is reported here; subclasses handle
            // the count.
            if (parameters.Count >= 1)
            {
                string serverDimension = parameters[0]?.ToString();

                //Check for DNC error
                CheckForExcelErrorAndThrowException($"{nameof(Server)}:{nameof(Dimension)}", serverDimension);

                var item = Tm1FormulaUtils.ParseServerItem(serverDimension);

                // Assigned before the blank checks, so the parsed parts remain set even when a
                // check stops evaluation. The whole reference is checked first, then each part.
                Server = item.Server;
                Dimension = item.Item;

                if (CheckForMissingParamAndIssueWarningAndStopEvaluation($"{nameof(Server)}:{nameof(Dimension)}", serverDimension)) return;
                if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Server), Server)) return;
                if (CheckForMissingParamAndIssueWarningAndStopEvaluation(nameof(Dimension), Dimension)) return;
            }
        }
    }
}
