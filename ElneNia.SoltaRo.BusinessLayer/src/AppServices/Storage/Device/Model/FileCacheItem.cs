/*
 * Holds one cached file's text, its change marker, and the times it was added and last read.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Model;

using System;

public class FileCacheItem
{
    public string CacheMarker { get; set; }
    public string Filename { get; set; }
    public string Data { get; set; }
    public DateTime LastHitTime { get; set; }
    public DateTime CacheEntryTime { get; set; }
}
