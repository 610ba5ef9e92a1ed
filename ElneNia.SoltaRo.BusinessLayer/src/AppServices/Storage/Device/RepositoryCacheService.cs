/*
 * Keeps an in-memory cache of file contents by filename, guarded by one lock. A timer registered
 * at construction prunes it: entries not read for more than 30 minutes are dropped, and then, if a
 * GetCacheMarker delegate is set, entries whose stored marker differs from a freshly computed one
 * are removed. ClearCache does not clear anything directly; it raises a customer event, and the
 * handler subscribed in the constructor clears when that event is delivered back. Dispose
 * unsubscribes the handler and disposes the timer entry.
 */
using System.Collections.Concurrent;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Interfaces;
using Model;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.Utils.Static.Logging;
using EventHub;
using TimerTask;

public class RepositoryCacheService : IRepositoryCacheService, IDisposable
{
    private readonly ICustomerEventService _customerEventService;
    private readonly ILogger _logger;
    private readonly TimerTaskItem _timerEntry;

    /// <summary>
    /// Optional; when it is null, entries store a null marker and pruning skips the change check,
    /// so only the age limit applies.
    /// </summary>
    public IRepositoryCacheService.GetCacheMarkerDelegate GetCacheMarker { get; set; }

    /// <summary>
    /// Keys are filenames exactly as passed in, compared case-sensitively by the default string
    /// comparer.
    /// </summary>
    public Dictionary<string, FileCacheItem> FileCache { get; } = new();
    private readonly object _lock = new object();
    
    public RepositoryCacheService(ITimerTaskService timerTaskService, ICustomerEventService customerEventService, ILogger<IRepositoryCacheService> logger = null)
    {
        _customerEventService = customerEventService;
        _logger = LogUtils.GetLoggerOrDefault<IRepositoryCacheService>(logger);
        
        // The callback runs pruning synchronously and then returns a completed task.
        _timerEntry = timerTaskService.RegisterService("RepositoryCacheService",
            "FileCachePruneInterval",
            "Checks cache for stale objects", 60,
            () =>
            {
                PruneStaleCache();
                return Task.CompletedTask;
            });
        
        _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
        
        _logger?.LogConstruction(this);
    }

    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
    {
        // Only this event name is handled; args carries the path prefix, and null or empty means
        // clear everything.
        if (eventName == "RepositoryCacheService.ClearCache")
        {
            ClearCacheInternal(args);
        }
    }

    public void SetFileToCache(string filename, string data)
    {
        _logger?.LogCall(this, new Dictionary<string, string>
        {
            { "filename", filename },
            { "data_length", data.Length.ToString() }
        });
        
        try
        {
            // Strings longer than 3,000,000 characters are not cached at all, and any existing
            // entry for the same filename is left as it was.
            if (data.Length > 3000000)
            {
                _logger.LogTrace($"Data too large to cache. File='{filename}' Size={data.Length} bytes. ");
                return;
            }

            lock (_lock)
            {
                // Overwrites any existing entry and resets both times to now; the marker delegate
                // runs inside the lock, so a slow delegate holds up other cache calls.
                this.FileCache[filename] = new FileCacheItem()
                {
                    CacheMarker = this.GetCacheMarker?.Invoke(filename),
                    Filename = filename,
                    Data = data,
                    LastHitTime = DateTime.Now,
                    CacheEntryTime = DateTime.Now
                };
            }
        }
        catch (Exception e)
        {
            // Errors inside the try, including those from the marker delegate, are logged and not
            // rethrown.
            _logger.LogError(e, $"Error setting items to cache '{filename}'");
        }
    }

    private void PruneStaleCache()
    {
        _logger?.LogCall(this);
        
        // Maximum number of minutes to keep a file in cache after it was last hit
        var staleMinutes = 30;
        // One timestamp serves the whole pass: an entry last read 31 minutes before it is removed,
        // while one read 29 minutes before stays.
        var timestampNow = DateTime.Now;
        try
        {
            List<FileCacheItem> cacheEntries;
            lock (_lock)
            {
                var startCount = this.FileCache.Count;
                // remove stale items
                this.FileCache.RemoveAll(x => (timestampNow - x.LastHitTime).TotalMinutes > staleMinutes);
                _logger.LogDebug($"Pruning Cache - {startCount - this.FileCache.Count} stale items removed with {this.FileCache.Count} items remaining.");

                // Store the items left to review for changes
                cacheEntries = this.FileCache.Values.ToList();
            }


            // The marker check runs on a snapshot outside the lock, so file checks do not block
            // cache reads; an entry re-added meanwhile under the same name is still removed by
            // name below.
            var removeItems = new List<string>();
            if (GetCacheMarker != null)
            {
                // Check the file for changes
                foreach (var item in cacheEntries)
                {
                    try
                    {
                        // If the marker lookup throws, the entry is kept; any changed marker,
                        // including one that now comes back null, marks the entry for removal.
                        if (item.CacheMarker != GetCacheMarker.Invoke(item.Filename))
                        {
                            _logger.LogDebug($"Pruning Cache - File changed on disk '{item.Filename}'");
                            removeItems.Add(item.Filename);
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }

            lock (_lock)
            {
                removeItems.ForEach(x => this.FileCache.Remove(x));
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error pruning repository cache");
        }
    }

    public string? GetFileFromCache(string filename)
    {
        _logger?.LogCall(this, new Dictionary<string, string> { { "filename", filename } });
        
        try
        {
            lock (_lock)
            {
                // A miss returns null; a hit refreshes LastHitTime, which is what keeps an entry
                // alive past the 30-minute prune.
                if (!this.FileCache.ContainsKey(filename))
                {
                    _logger.LogTrace($"Cache Miss on File='{filename}'");
                    return null;
                }

                var item = this.FileCache[filename];
                item.LastHitTime = DateTime.Now;
                return item.Data;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Error getting item from cache '{filename}'");
            return null;
        }
    }

    /// <summary>
    /// The clear itself happens in ClearCacheInternal when the event service raises OnInvokeEvent
    /// with this event name.
    /// </summary>
    public void ClearCache(string path = null)
    {
        _logger?.LogCall(this, new Dictionary<string, string> { { "path", path } });
        
        _customerEventService.InvokeEvent("RepositoryCacheService.ClearCache", path);
    }

    private void ClearCacheInternal(string path = null)
    {
        _logger?.LogCall(this, new Dictionary<string, string>
        {
            { "path", path }
        });
        lock (_lock)
        {
            if (string.IsNullOrEmpty(path))
            {
                this.FileCache.Clear();
                return;
            }

            // Removes each entry whose filename starts with path, so "reports/" removes
            // "reports/a.xlsx" but not "archive/reports/a.xlsx"; StartsWith uses its default
            // culture-sensitive comparison.
            this.FileCache.RemoveAll(x => x.Filename.StartsWith(path));
        }


    }
    
    public void Dispose()
    {
        _logger?.LogDisposal(this);
        // Unsubscribing stops clear events from reaching this instance, and disposing the timer
        // entry stops pruning.
        _customerEventService.OnInvokeEvent -= OnCustomerEventServiceOnOnInvokeEvent;
        _timerEntry?.SafeDispose();
    }
}
