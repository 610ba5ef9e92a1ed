using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.Utils.Static;

/// <summary>
/// Dictionary helpers that callers of this part use: a lookup that gives null for a missing key,
/// removal of the entries whose value matches, and the small name/value maps that method-call logging takes ("value.Into(name).And(...)").
/// </summary>
public static class DictionaryExtensions
{
    public static TValue GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class
    {
        return key != null && dictionary.TryGetValue(key, out var value) ? value : null;
    }

    public static int RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Func<TValue, bool> match)
    {
        var keys = dictionary.Where(x => match(x.Value)).Select(x => x.Key).ToList();
        foreach (var key in keys)
        {
            dictionary.Remove(key);
        }
        return keys.Count;
    }

    public static Dictionary<string, string> Into(this string value, string name)
    {
        return new Dictionary<string, string> { [name] = value };
    }

    public static Dictionary<string, string> And(this Dictionary<string, string> data, Dictionary<string, string> more)
    {
        foreach (var item in more)
        {
            data[item.Key] = item.Value;
        }
        return data;
    }
}
