/*
 * Evaluates DIMIX by returning an element's index within a dimension. ParseParameters requires two
 * arguments before the base class fills Server, Dimension and Element. Evaluate checks the
 * dimension on the formula's server and then looks up the element by name. Unlike the other
 * element formulas, an unknown element is not a warning but yields the default 0.0.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class DIMIXFormula : ServerDimensionElementFormula
    {
        public override string FormulaNames => "DIMIX";

        public DIMIXFormula()
        {
            DefaultValue = 0.0;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;

            ElneNia.TM1.REST.Server.Element element = null;
            // Only InvalidElementException is swallowed, leaving element null; any other exception
            // from the lookup propagates.
            try { element = TM1Provider.GetElementByName(Dimension, Element); } catch (CalcService.Exceptions.InvalidElementException) { }
            // A found element gives its Index, and a missing one gives DefaultValue 0.0.
            SetValue(element?.Index ?? DefaultValue);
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
