/*
 * Returns the weight with which the second element argument rolls up into the first. It first
 * confirms the dimension, both elements and the parent-child link, and any failed check warns and
 * stops, leaving the default of 0.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class ELWEIGHTFormula : BaseTypes.ServerDimensionElementElementFormula
    {
        public override string FormulaNames => "ELWEIGHT";
        public ELWEIGHTFormula()
            : base() { DefaultValue = 0d; }

        public override void Evaluate()
        {
            var TM1 = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1, Dimension))
                return;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element1, out var parent))
                return;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element2, out var child))
                return;

            // The link is checked first, so the weight lookup runs only for a pair the server
            // reports as parent and child.
            if (!TM1.IsChildOfElement(Dimension, child.Name, parent.Name))
            {
                AddWarningAndStopEvaluation($"The element [{Dimension}][{Dimension}][{parent.Name}] is not a parent of element [{Dimension}][{Dimension}][{child.Name}].");
                return;
            }

            var elementWeight = TM1.GetElementWeight(Dimension, parent.Name, child.Name);
            SetValue(elementWeight);
        }
    }
}
