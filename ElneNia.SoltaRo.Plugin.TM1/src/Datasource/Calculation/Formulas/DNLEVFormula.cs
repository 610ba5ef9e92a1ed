/*
 * Evaluates DNLEV by returning the number of levels in a dimension. ParseParameters requires
 * exactly one argument before the base class parses the server and dimension item. Evaluate checks
 * that the dimension exists on the formula's server. It then sets the count from
 * GetDimensionLevelCount.
 */
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    class DNLEVFormula : ServerDimensionFormula
    {

        public override string FormulaNames => "DNLEV";

        public DNLEVFormula()
        {
            // 0.0 is the numeric default used for this count formula.
            DefaultValue = 0.0;
        }

        public override void Evaluate()
        {
            var TM1Provider = GetServerForFormula();

            if (!CheckDimensionExistsAndIssueWarningAndStopEvaluation(TM1Provider, Dimension))
                return;
            
            SetValue(TM1Provider.GetDimensionLevelCount(Dimension));
        }

        public override void ParseParameters(List<object> parameters)
        {
            // Extra arguments throw, while a missing argument only warns and stops.
            CheckForTooManyParametersAndThrowException(1, parameters.Count);

            if (CheckForTooFewParametersAndIssueWarningAndStopEvaluation(1, parameters.Count))
                return;
            
            base.ParseParameters(parameters);
        }
    }
}
