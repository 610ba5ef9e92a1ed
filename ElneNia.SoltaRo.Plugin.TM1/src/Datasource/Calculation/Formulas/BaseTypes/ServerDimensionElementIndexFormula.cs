/*
 * Adds a third parameter, an element index, to the server:dimension:element parse. An index given
 * as text that parses as a number is accepted with a warning and converted to double. Index is set
 * only when the range check on the converted value passes.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// Elem functions with the parameter list of server, dimension, element name and index
    /// </summary>
    internal abstract class ServerDimensionElementIndexFormula : ServerDimensionElementFormula
    {
        protected ServerDimensionElementIndexFormula()
        {
            DefaultValue = string.Empty;
        }

        public int Index { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            base.ParseParameters(parameters);

            // Exactly three parameters are required here, although the base parse accepts two.
            CheckForTooManyParametersAndThrowException(3, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(3, parameters.Count))
            {
                return;
            }

            var element = parameters[1]?.ToString();
            var index = parameters[2]?.ToString();

            //Check for DNC error
            CheckForExcelErrorAndThrowException("Element or Alias", element);

            //Check for DNC error
            CheckForExcelErrorAndThrowException("Element Index", index);

            if (IsNumber(parameters[1]))
            {
                AddWarning($"Using a numeric value for the element name parameter may produce inconsistent results: {parameters[1]}.");
            }

            Element = element;

            if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Element or Alias", Element)) return;
            // A missing index warns and stops before any type handling.
            if (CheckForMissingParamAndIssueWarningAndStopEvaluation("Element Index", parameters[2])) return;

            // Excel numbers arrive as double; anything else must parse as a double. For example,
            // "2" becomes 2.0 with a warning, and "two" or a blank throws.
            if (!(parameters[2] is double))
            {
                var strValue = parameters[2].ToString();
                
                //Check that the input is at least a number
                if (string.IsNullOrWhiteSpace(strValue) || !double.TryParse(strValue, out var dblValue))
                {
                    throw new InvalidParametersException("Element Index", strValue);
                }

                AddWarning($"Using a string value for the element index parameter may produce inconsistent results: {strValue}.");

                // Writes back into the caller's list, so the converted double replaces the
                // original string for later readers.
                parameters[2] = dblValue;
            }

            // If the index check stops evaluation, Index keeps its default of 0. Convert.ToInt32
            // rounds a half to the nearest even number: 2.5 gives 2 and 3.5 gives 4.
            if (!CheckForInvalidIndexParamAndIssueWarningAndStopEvaluation("Element Index", parameters[2]))
            {
                Index = Convert.ToInt32(parameters[2]);
            }
        }

    }
}
