/*
 * Returns the character count of an element's name, after checking that the dimension and the
 * element exist.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class ELSLENFormula : BaseTypes.ServerDimensionElementFormula
    {
        public override string FormulaNames => "ELSLEN";

        public ELSLENFormula()
            : base() { DefaultValue = 0d; }

        public override void Evaluate()
        {
            var TM1 = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1, Dimension))
                return;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element, out var element))
                return;

            // Uses the name of the element returned by the lookup rather than the argument text;
            // an element named North gives 5.
            SetValue(element.Name.Length);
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
