/*
 * Parses server:dimension plus an integer index. Unlike the sibling base classes, any wrong count
 * or wrong index type throws instead of warning.
 */
using System;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas.Exceptions;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas.BaseTypes
{
    /// <summary>
    /// Layer functions with the parameter list of server, dimension, and index
    /// </summary>
    internal abstract class ServerDimensionIndexFormula : ServerDimensionFormula
    {
        public int Index { get; set; }

        public override void ParseParameters(List<object> parameters)
        {
            base.ParseParameters(parameters);

            // Exactly two parameters are allowed; an extra one and a missing index both throw.
            if (parameters.Count > 2)
            {
                throw new TooManyParametersException(2);
            }

            if (parameters.Count < 2)
            {
                throw new MissingParametersException("Index");
            }

            // Only a double is accepted as the index, so a numeric string such as "3" is reported
            // as missing. Convert.ToInt32 rounds, so 1.5 gives 2.
            if (parameters[1] is double)
            {
                Index = Convert.ToInt32(parameters[1]);
            }
            else
            {
                throw new MissingParametersException("Index");
            }
        }
    }
}
