using System;
using System.Collections.Generic;

namespace ElneNia.Utils.Static.DictionaryExtensions.Net6
{
	/// <summary>
	/// Holds only the provider overload and Merge, in its own namespace so callers import just
	/// these.
	/// </summary>
	public static class DictionaryExtensionMethodsNet6
	{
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
			// The provider is called only when the key is absent, and its result is not added to
			// the dictionary.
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
				// Existing keys are overwritten, so values from merge take precedence.
				me[x.Key] = x.Value;
			}
		}
	}
}
