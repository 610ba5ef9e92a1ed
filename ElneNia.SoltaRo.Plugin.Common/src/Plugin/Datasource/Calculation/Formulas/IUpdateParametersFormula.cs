/*
 * Contract for a formula that accepts a replacement list of parameters.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas
{
    public interface IUpdateParametersFormula
    {
        void UpdateParameters(List<object> parameters);
    }
}
