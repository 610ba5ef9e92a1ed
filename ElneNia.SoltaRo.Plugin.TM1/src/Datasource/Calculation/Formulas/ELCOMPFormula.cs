/*
 * Evaluates ELCOMP by returning the name of the child at position Index under a consolidated
 * element. Index, Dimension and Element come from the ServerDimensionElementIndexFormula base.
 * Evaluate checks the dimension and element, then separates three cases. A string element warns
 * and stops, and any other non-consolidated element returns empty text. A consolidated element has
 * Index checked against its child count before the child is fetched.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.TM1.REST.Server;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class ELCOMPFormula : ServerDimensionElementIndexFormula
    {
        public override string FormulaNames => "ELCOMP";

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;

            Element element;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, Element,out element))
                return;

            if (element.Type == ElementType.String)
            {
                AddWarningAndStopEvaluation($"A string element [{Dimension}][{Dimension}][{Element}] cannot have any child elements.");
                return;
            }

            if (element.Type != ElementType.Consolidated)
            {
                SetValue(string.Empty);
                return;
            }

            var numChildren = TM1Provider.GetElementChildCount(Dimension, Element);

            // Only the upper bound is checked here. With 3 children, Index 4 warns and stops,
            // while Index 3 goes on to GetElementChildByIndex.
            if (Index > numChildren)
            {
                AddWarningAndStopEvaluation($"The specified child index '{Index}' for [{Dimension}][{Dimension}][{Element}] is greater than the number of children: {numChildren}.");
                return;
            }

            // If the lookup returns no child, the null-conditional yields a null value instead of
            // throwing.
            SetValue(TM1Provider.GetElementChildByIndex(Dimension, Element, Index)?.Name);
        }

        public ELCOMPFormula()
        {
        }
    }
}
