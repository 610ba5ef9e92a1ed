/*
 * Cache that never stores anything, so every lookup misses and FileRepositoryStorageService always
 * reads from disk. FileCache stays null, and the marker delegate is kept but never called here.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

public class NullRepositoryCacheService : IRepositoryCacheService
{
    public IRepositoryCacheService.GetCacheMarkerDelegate GetCacheMarker { get; set; }
    public Dictionary<string, FileCacheItem> FileCache { get; }

    public void SetFileToCache(string filename, string data)
    {
    }

    public string GetFileFromCache(string filename)
    {
        return null;
    }

    public void ClearCache(string path = null)
    {
    }

    public void Dispose()
    {
    }
}
