/*
 * Keeps formula requests in two indexes under one lock: a flat map by key, and buckets grouped by
 * each request's exact runtime type. AddFormula writes to both, so lookups by key or by concrete
 * type see the same entry. RemoveFormulas and Clear drop entries from both, and GetFormulaCount
 * reads only the flat map.
 */
using ElneNia.Utils.Static;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Calculation
{

    public class FormulaCache : IFormulaCache
    {
        /// <summary>
        /// Buckets are keyed by formulaRequest.GetType(), so a subclass lands in its own bucket,
        /// not in its base type's.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, IFormulaRequest>> _dataCacheMap = new Dictionary<Type, Dictionary<string, IFormulaRequest>>();
        private Dictionary<string, IFormulaRequest> _formulaCache = new Dictionary<string, IFormulaRequest>();

        /// <summary>
        /// Guards both dictionaries, and every public member takes it, so the two indexes always
        /// change together.
        /// </summary>
        private object _lock = new object();

        public void AddFormula(string key, IFormulaRequest formulaRequest)
        {
            lock (_lock)
            {
                var cachedType = formulaRequest.GetType();
                if (!_dataCacheMap.ContainsKey(cachedType))
                {
                    _dataCacheMap[cachedType] = new Dictionary<string, IFormulaRequest>();
                }

                // A repeated key replaces the earlier request, both in this type's bucket and in
                // the flat map.
                _dataCacheMap[cachedType][key] = formulaRequest;
                _formulaCache[key] = formulaRequest;
            }
        }

        public IFormulaRequest GetFormulaByKey(string key)
        {
            lock (_lock)
            {
                return _formulaCache.GetValueOrNull(key);
            }

        }

        public List<T> GetFormulas<T>()
        {
            lock (_lock)
            {
                var cachedType = typeof(T);

                // Buckets are keyed by concrete type, so an interface or abstract T could never
                // match one; this throws instead of returning a list that is always empty.
                if (cachedType.IsInterface || cachedType.IsAbstract)
                {
                    throw new Exception("You can't call GetFormulas with that type. See the function for notes.");
                }

                if (!_dataCacheMap.ContainsKey(cachedType))
                {
                    // If we don't have the type return an empty list.
                    return new List<T>();
                }
                else
                {
                    // The cast cannot fail, because this bucket only holds objects whose runtime
                    // type is exactly T.
                    return _dataCacheMap[cachedType].Values.Select(x => (T)x).ToList();
                }
            }
        }

        public List<IFormulaRequest> GetAllFormulas()
        {
            lock (_lock)
            {
                return _formulaCache.Values.ToList();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _dataCacheMap.Clear();
                _formulaCache.Clear();
            }
        }

        public void RemoveFormulas(List<IFormulaRequest> formulaMisses)
        {
            lock (_lock)
            {
                foreach (var formulaMiss in formulaMisses)
                {
                    var cachedType = formulaMiss.GetType();
                    // A request whose type never had a bucket is skipped, and any entry with the
                    // same key in the flat map is left in place.
                    if (_dataCacheMap.ContainsKey(cachedType))
                    {
                        _dataCacheMap[cachedType].Remove(formulaMiss.Key);
                        _formulaCache.Remove(formulaMiss.Key);
                    }
                }
            }
        }


        /// <summary>
        /// Exclude Any formulas that were binds or requested outside of the normal @ symbol workflow.
        /// </summary>
        public (int ResultCount, int MissCount) GetFormulaCount()
        {
            lock (_lock)
            {
                // Only requests with IncludeInFormulaCount true are counted; the second value
                // counts those that are also Processed. For example, three included with one
                // processed gives (3, 1).
                var total = _formulaCache.Values.Count(x => x.IncludeInFormulaCount == true);
                var done = _formulaCache.Values.Count(x => x.IncludeInFormulaCount == true && x.Processed == true);
                return (total, done);
            }

        }
    }
}
