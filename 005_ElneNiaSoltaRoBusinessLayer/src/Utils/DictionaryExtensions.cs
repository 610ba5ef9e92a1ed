using System.Collections.Generic;

namespace ElneNia.Utils.Static;

/// <summary>
/// Dictionary helpers that callers of this part use: a lookup that gives null for a missing key,
/// and the small name/value maps that method-call logging takes ("value.Into(name).And(...)").
/// </summary>
public static class DictionaryExtensions
{
    public static TValue GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class
    {
        return key != null && dictionary.TryGetValue(key, out var value) ? value : null;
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
