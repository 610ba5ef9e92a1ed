using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// Elem functions with the parameter list of server, dimension, and element name
    /// </summary>
    internal abstract class ServerDimensionElementFormula : ServerDimensionFormula
    {
        public string Element { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            // The base class runs before any count check; subclasses may check the count only
            // after this method, so a call without the element argument warns and stops here.
            base.ParseParameters(parameters);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(2, parameters.Count))
            {
                return;
            }

            var element = parameters[1]?.ToString();

            //Check for DNC error
            CheckForExcelErrorAndThrowException("Element or Alias", element);

            if (IsNumber(parameters[1]))
            {
                AddWarning($"Using a numeric value for the element name parameter may produce inconsistent results: {parameters[1]}.");
            }

            Element = element;

            if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Element or Alias", Element)) return;
        }

    }
}
