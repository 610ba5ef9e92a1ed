/*
 * Evaluates DNEXT by returning the name of the element that follows a given element in a
 * dimension. ParseParameters requires two arguments before the base class fills Server, Dimension
 * and Element. Evaluate checks the dimension, resolves the named element, and then looks up the
 * element one index position further on. If any step fails, a warning is issued and evaluation
 * stops.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using System.Collections.Generic;
using ElneNia.TM1.REST.Server;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class DNEXTFormula : ServerDimensionElementFormula
    {

        public override string FormulaNames => "DNEXT";

        public DNEXTFormula()
        {
            DefaultValue = string.Empty;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;

            Element element;
            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, Element, out element))
                return;
            Element elementNext;
            // The next element is found by position: an element at index 4 leads to a lookup of
            // index 5. When the given element is the last one, that lookup fails, so the formula
            // warns and stops instead of returning a name.
            if(!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, element.Index+1, out elementNext))
                return;
            SetValue(elementNext.Name);
        }

        public override void ParseParameters(List<object> parameters)
        {
            CheckForTooManyParametersAndThrowException(2, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(2, parameters.Count))
                return;
            
            base.ParseParameters(parameters);
        }
    }
}
