/*
 * Returns the level number stored on an element of a dimension, after checking that the dimension
 * and the element exist; the result defaults to 0.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class ELLEVFormula : BaseTypes.ServerDimensionElementFormula
    {
        public override string FormulaNames => "ELLEV";

        public ELLEVFormula()
            : base() { DefaultValue = 0d; }

        public override void Evaluate()
        {
            var TM1 = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1, Dimension))
                return;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element, out var element))
                return;

            SetValue(element.Level);
        }

        public override void ParseParameters(List<object> parameters)
        {
            // Exactly two arguments are accepted: more throws, and fewer records a warning and
            // returns before the base class parses anything.
            CheckForTooManyParametersAndThrowException(2, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(2, parameters.Count))
                return;

            base.ParseParameters(parameters);
        }
    }
}
