/*
 * Extends the server:dimension parse with two element-name parameters, which are stored in
 * Element1 and Element2 after checks for Excel errors, numeric values and blanks.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// Elem functions with the parameter list of server, dimension, and two element names
    /// </summary>
    internal abstract class ServerDimensionElementElementFormula : ServerDimensionFormula
    {
        public string Element1 { get; set; }
        public string Element2 { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            // The base parse runs first. This method goes on with its own checks even if the base
            // parse stopped evaluation over a blank server or dimension.
            base.ParseParameters(parameters);

            // Exactly three parameters are allowed: more throws, and fewer warns and stops.
            // Indexes 1 and 2 are therefore safe to read below.
            CheckForTooManyParametersAndThrowException(3, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(3, parameters.Count))
            {
                return;
            }

            var element1 = parameters[1]?.ToString();
            var element2 = parameters[2]?.ToString();

            //Check for DNC error
            CheckForExcelErrorAndThrowException("Element #1", element1);

            //Check for DNC error
            CheckForExcelErrorAndThrowException("Element #2", element2);

            // Numeric element names are accepted as their text, with a warning.
            if (IsNumber(parameters[1]))
            {
                AddWarning($"Using a numeric value for the element name parameter #1 may produce inconsistent results: {parameters[1]}.");
            }

            if (IsNumber(parameters[2]))
            {
                AddWarning($"Using a numeric value for the element name parameter #2 may produce inconsistent results: {parameters[2]}.");
            }

            Element1 = element1;

            // A blank Element1 stops evaluation before Element2 is assigned, so Element2 keeps its
            // earlier value.
            if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Element #1", Element1)) return;

            Element2 = element2;

            if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Element #2", Element2)) return;
        }

    }
}
