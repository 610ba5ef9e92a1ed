/*
 * Read-only view of a formula's processed flag, its result and any exception.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas
{
    public interface IOneTimeProcessFormula
    {
        bool Processed { get; }
        Exception Exception { get; }
        Object Result { get; }
    }
}
