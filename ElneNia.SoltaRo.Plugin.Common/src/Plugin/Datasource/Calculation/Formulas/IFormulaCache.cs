/*
 * Key-indexed store of formula requests: add and look up by key, filter by type, remove a given
 * list, clear, and count results against misses.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas
{
    public interface IFormulaCache
    {
        void AddFormula(string key, IFormulaRequest formulaRequest);

        IFormulaRequest GetFormulaByKey(string key);

        List<T> GetFormulas<T>();

        List<IFormulaRequest> GetAllFormulas();

        void Clear();

        void RemoveFormulas(List<IFormulaRequest> formulaMisses);

        (int ResultCount, int MissCount) GetFormulaCount();
    }
}
