/*
 * Keeps response text in memory, keyed by the hash of the request text. Puts, gets and ClearCache
 * take one lock around the dictionary; puts also update the log and the counter under it. Get and
 * put return or skip at once while Enabled is false.
 */
using System.Collections.Generic;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API;

public class MemoryCacheService : ICacheService
{
    public bool Enabled { get; set; }
    private int _callCounter = 0;
    private readonly object _lock = new object();
    private readonly Dictionary<string,string> _cacheDictionary = new Dictionary<string, string>();

    /// <summary>
    /// Gains one entry on every put, even when the same request is stored again; ClearCache leaves
    /// this list and the counter untouched.
    /// </summary>
    public List<RestCallCacheItem> Items = new List<RestCallCacheItem>();

    public MemoryCacheService()
    {
        Enabled = true;
    }

    public void ClearCache()
    {
        lock (_lock)
        {
            _cacheDictionary.Clear();
        }
    }

    public string GetCachedCall(string request)
    {
        if (!Enabled)
        {
            return null;
        }

        lock (_lock)
        {
            var hash = HashUtils.Hash(request);
            if (_cacheDictionary.ContainsKey(hash))
            {
                return _cacheDictionary[hash];
            }
        }

        return null;
    }

    public void PutCachedCall(string request, string response)
    {
        if (!Enabled)
        {
            return;
        }
        
        lock (_lock)
        {
            var hash = HashUtils.Hash(request);
            _cacheDictionary[hash] = response;
            // Post-increment labels the first stored call "Call 0" and the next "Call 1".
            Items.Add(new RestCallCacheItem() { Name = "Call " + _callCounter++, Hash = hash, Request = request, Response = response });
        }
    }
}

/// <summary>
/// One record per put, holding its label, hash, request and response text.
/// </summary>
public class RestCallCacheItem
{
    public string Name { get; set; }
    public string Hash { get; set; }
    public string Request { get; set; }
    public string Response { get; set; }
}
