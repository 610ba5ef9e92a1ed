/*
 * Evaluates ELCOMPN by returning how many children an element has. ParseParameters requires two
 * arguments before the base class fills Server, Dimension and Element. Evaluate checks the
 * dimension and resolves the element. A consolidated element yields the count from
 * GetElementChildCount, and any other type yields 0. A missing dimension or element warns and
 * stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;
using ElneNia.TM1.REST.Server;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class ELCOMPNFormula : ServerDimensionElementFormula
    {
        public override string FormulaNames => "ELCOMPN";

        public ELCOMPNFormula()
        {
            DefaultValue = 0.0;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;

            Element element;

            if (!CheckElementExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension, Element,out element))
                return;

            // Numeric and string elements both count as having no children, so they return 0
            // without asking the server.
            if (element.Type != ElementType.Consolidated)
            {
                SetValue(0);
                return;
            }

            var numChildren = TM1Provider.GetElementChildCount(Dimension, Element);
            SetValue(numChildren);
        }

        public override void ParseParameters(List<object> parameters)
        {
            // Extra arguments throw, while a shortage only warns and stops before base parsing.
            CheckForTooManyParametersAndThrowException(2, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(2, parameters.Count))
                return;
            
            base.ParseParameters(parameters);
        }
    }
}
