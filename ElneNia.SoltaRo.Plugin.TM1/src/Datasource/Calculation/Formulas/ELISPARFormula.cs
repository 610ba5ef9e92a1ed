/*
 * Answers whether the second element argument is a child of the first in the given dimension. It
 * stops with a warning if the dimension or either element is missing, and returns false by
 * default.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class ELISPARFormula : BaseTypes.ServerDimensionElementElementFormula
    {
        public override string FormulaNames => "ELISPAR";

        public ELISPARFormula()
            : base() { DefaultValue = false; }

        public override void Evaluate()
        {
            var TM1 = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1, Dimension))
                return;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element1, out var parent))
                return;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element2, out var child))
                return;

            // Passes the names returned by the server lookups, child first, rather than the raw
            // argument text.
            SetValue(TM1.IsChildOfElement(Dimension, child.Name, parent.Name));
        }
    }
}
