/*
 * Parses server:dimension plus an optional subset name. An omitted or blank name is allowed with a
 * warning that the dimension's 'All' subset is assumed. The result defaults to 0.0.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// Layer functions with the parameter list of server, dimension, and subset
    /// </summary>
    internal abstract class ServerDimensionSubsetFormula : ServerDimensionFormula
    {
        public string Subset { get; set; }

        protected ServerDimensionSubsetFormula()
        {
            DefaultValue = 0.0;
        }

        public override void ParseParameters(List<object> parameters)
        {
            base.ParseParameters(parameters);

            // Allows one or two parameters: more throws, none warns and stops.
            CheckForTooManyParametersAndThrowException(2, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(1, parameters.Count))
            {
                return;
            }

            if (parameters.Count < 2)
            {
                // An omitted subset leaves Subset null and ends the parse without the checks
                // below.
                AddWarning($"Omitting a subset name parameter assumes the 'All' subset for the dimension [{Dimension}][{Dimension}].");
                Subset = null;
                return;
            }

            var subset = parameters[1]?.ToString();

            //Check for DNC error
            CheckForExcelErrorAndThrowException("Subset", subset);

            if (IsNumber(parameters[1]))
            {
                AddWarning($"Using a numeric value for the subset name parameter may produce inconsistent results: {parameters[1]}.");
            }

            Subset = subset;

            // A blank or null name is kept as given and only warned about; evaluation is not
            // stopped.
            if (string.IsNullOrWhiteSpace(Subset))
            {
                AddWarning($"Leaving the subset name parameter blank/empty assumes the 'All' subset for the dimension [{Dimension}][{Dimension}].");
            }
        }
    }
}
