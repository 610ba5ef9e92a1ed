/*
 * Returns how many parents an element has in a dimension, after checking that the dimension and
 * element exist. A string element yields 0 without a warning.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class ELPARNFormula : BaseTypes.ServerDimensionElementFormula
    {
        public override string FormulaNames => "ELPARN";

        public ELPARNFormula()
            : base() { DefaultValue = 0d; }

        public override void Evaluate()
        {
            var TM1 = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1, Dimension))
                return;
            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element, out var element))
                return;

            if (element.Type == ElneNia.TM1.REST.Server.ElementType.String)
            {
                SetValue(0); // A string element [{Dimension}][{Dimension}][{Element}] cannot have any parent elements.
                return;
            }

            // The count is asked for with the raw Element argument, not the name returned by the
            // lookup.
            var max = TM1.GetElementParentCount(Dimension, Element);

            SetValue(max);
        }

        public override void ParseParameters(List<object> parameters)
        {
            // Exactly two arguments are accepted: too many throws, and too few warns and skips
            // base parsing.
            CheckForTooManyParametersAndThrowException(2, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(2, parameters.Count))
                return;

            base.ParseParameters(parameters);
        }
    }
}
