/*
 * Disposable file cache keyed by filename that holds string data; it also exposes the backing
 * dictionary of FileCacheItem directly.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;

public interface IRepositoryCacheService : IDisposable
{
    /// <summary>
    /// GetCacheMarker is a replaceable delegate that maps a filename to a marker string.
    /// </summary>
    public GetCacheMarkerDelegate GetCacheMarker { get; set; }
    public Dictionary<string, FileCacheItem> FileCache { get; }

    void SetFileToCache(string filename, string data);
    string GetFileFromCache(string filename);
    void ClearCache(string path = null);

    public delegate string GetCacheMarkerDelegate(string filename);
}
