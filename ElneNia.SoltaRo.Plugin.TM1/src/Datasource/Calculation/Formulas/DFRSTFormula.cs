/*
 * Evaluates DFRST by returning the name of the element at index 1 of a dimension. ParseParameters
 * requires exactly one argument before the ServerDimensionFormula base fills Server and Dimension.
 * Evaluate checks the dimension on the formula's server and then looks up the element by position.
 * Empty text is the default value.
 */
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.TM1.REST.Server;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class DFRSTFormula : ServerDimensionFormula
    {
        public override string FormulaNames => "DFRST";

        public DFRSTFormula()
        {
            DefaultValue = string.Empty;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;

            Element element;

            // The integer overload looks up by position, not by name; if no element sits at index
            // 1, the check warns and evaluation stops.
            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, 1, out element))
                return;

            SetValue(element.Name);
        }

        public override void ParseParameters(List<object> parameters)
        {
            // Two or more arguments throw, while zero arguments only warn and stop before base
            // parsing runs.
            CheckForTooManyParametersAndThrowException(1, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(1, parameters.Count))
                return;

            base.ParseParameters(parameters);
        }
    }
}
