using System;
using System.Collections.Generic;

namespace ElneNia.Utils.Static.DictionaryExtensions
{
    /// <summary>
    /// Lookup helpers that return a fallback for a missing key instead of throwing.
    /// </summary>
    public static class DictionaryExtensionMethods
    {
        /// <summary>
        /// Gets a default value from a dictionary if that value isn't there
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            // A key that is present returns its stored value, even when that value is null or
            // default; defaultValue is used only on a miss.
            return dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
        }


        /// <summary>
        /// Gets a default value from a dictionary if that value isn't there
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <param name="defaultValueProvider"></param>
        /// <returns></returns>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> defaultValueProvider)
        {
            // The provider runs only on a miss, so a costly default is never built when the key
            // exists. Its result is not stored.
            return dictionary.TryGetValue(key, out TValue value) ? value : defaultValueProvider();
        }

        /// <summary>
        /// Merges a "merge" dictionary into a target, other dictionary, overwriting existing values
        /// </summary>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="me">My dictionary</param>
        /// <param name="merge">The dictionary to merge into the current one</param>
        public static void Merge<TKey, TValue>(this Dictionary<TKey, TValue> me, Dictionary<TKey, TValue> merge)
        {
            foreach (KeyValuePair<TKey, TValue> x in merge)
            {
                // The indexer adds new keys and overwrites existing ones, so values from merge
                // win.
                me[x.Key] = x.Value;
            }
        }
    }
}
