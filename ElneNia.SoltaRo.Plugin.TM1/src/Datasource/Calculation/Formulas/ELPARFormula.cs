/*
 * Returns the name of a parent of an element, chosen by index. It warns and stops when the
 * dimension or element is missing, when the element is a string element, or when the index exceeds
 * the parent count.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    internal class ELPARFormula : BaseTypes.ServerDimensionElementIndexFormula
    {
        public override string FormulaNames => "ELPAR";

        public ELPARFormula() { }

        public override void Evaluate()
        {
            var TM1 = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1, Dimension))
                return;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1, Dimension, Element, out var element))
                return;

            if (element.Type == ElneNia.TM1.REST.Server.ElementType.String)
            {
                AddWarningAndStopEvaluation($"A string element [{Dimension}][{Dimension}][{Element}] cannot have any parent elements.");
                return;
            }

            var maxIndex = TM1.GetElementParentCount(Dimension, Element);
            // The comparison is inclusive, so with 3 parents index 3 is accepted and index 4 is
            // rejected.
            if (Index > maxIndex)
            {
                AddWarningAndStopEvaluation($"The specified parent index '{Index}' for [{Dimension}][{Dimension}][{Element}] is greater than the number of parents: {maxIndex}.");
                return;
            }

            var parent = TM1.GetElementParentByIndex(Dimension, Element, Index);
            SetValue(parent.Name);
        }
    }
}
