/*
 * Cube cache entry that keeps its dimension names and checks membership with the shared cache key
 * comparer instead of plain string equality.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

public class CubeCacheItem : BaseObjectCacheItem
{
    public CubeCacheItem()
    {
        CubeDimensionNames = new List<string>();
    }

    public List<string> CubeDimensionNames { get; set; }

    public bool HasSandboxDimension { get; set; }

    public bool IsDimensionInCube(string dimensionName)
    {
        // Blank or whitespace names return false without scanning; otherwise the list is searched
        // in order.
        return !string.IsNullOrWhiteSpace(dimensionName) &&
               CubeDimensionNames.Any(dimension => CacheUtils.CacheKeyComparer.Equals(dimension, dimensionName));
    }
}
