/*
 * Evaluates ELISCOMP by reporting whether one element is a child of another in a dimension.
 * Evaluate checks the dimension and resolves both elements from the base class's Element1 and
 * Element2. It then sets the result of IsChildOfElement. False is the default value.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.TM1.REST.Server;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class ELISCOMPFormula : ServerDimensionElementElementFormula
    {

        public override string FormulaNames => "ELISCOMP";

        public ELISCOMPFormula()
        {
            DefaultValue = false;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;

            Element element1;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, Element1,out element1))
                return;

            Element element2;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, Element2, out element2))
                return;

            // The resolved elements' Name values are passed rather than the raw arguments, with
            // element1 first and element2 second; swapping them changes which element is tested as
            // the child.
            SetValue(TM1Provider.IsChildOfElement(Dimension, element1.Name, element2.Name));
        }
    }
}
