/*
 * Dimension cache entry holding its hierarchies in a dictionary keyed with the shared cache
 * comparer, with every read and write of that dictionary taken under one lock. Hierarchies enter
 * only through AddOrUpdateHierarchy, and the listing methods return only those marked as existing
 * on the OLAP server.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// Writes to the hierarchy map are locked, as are the reads.
/// </summary>
public class DimensionCacheItem : BaseObjectCacheItem
{
  private readonly object _lock = new();

  internal DimensionCacheItem()
  {
    lock (_lock)
    {
      CachedHierarchies =
        new Dictionary<string, HierarchyCacheItem>(CacheUtils.CacheKeyComparer);
    }
  }

  /// <summary>
  /// DestroyHierarchyCache replaces this dictionary rather than clearing it, so it is only read or
  /// assigned inside the lock.
  /// </summary>
  private Dictionary<string, HierarchyCacheItem> CachedHierarchies { get; set; }

  public bool IsHierarchyInCache(string hierarchyName)
  {
    if (string.IsNullOrWhiteSpace(hierarchyName)) return false;

    lock (_lock) return CachedHierarchies.ContainsKey(GetHierarchyKey(hierarchyName));
  }

  public HierarchyCacheItem GetHierarchy(string hierarchyName)
  {
    if (string.IsNullOrWhiteSpace(hierarchyName)) return null;

    lock (_lock) return CachedHierarchies.TryGetValue(GetHierarchyKey(hierarchyName), out var hierarchy) ? hierarchy : null;
  }

  public void AddOrUpdateHierarchy(HierarchyCacheItem hierarchyToCache)
  {
    // Null entries and blank names are ignored; an existing entry under the same key is
    // overwritten.
    if (hierarchyToCache == null || string.IsNullOrWhiteSpace(hierarchyToCache.Name)) return;

    lock (_lock)
    {
      CachedHierarchies[GetHierarchyKey(hierarchyToCache.Name)] = hierarchyToCache;
    }
  }

  /// <summary>
  /// Builds an entry with no read or write rights, no etag and not marked as on the OLAP server. It
  /// is not stored, and even after AddOrUpdateHierarchy GetHierarchies skips it until
  /// ExistsInOLAPServer is set true. Blank names throw ArgumentNullException.
  /// </summary>
  public HierarchyCacheItem GetNewHierarchyTemplate(string hierarchyName)
  {
    if (string.IsNullOrWhiteSpace(hierarchyName))
      throw new ArgumentNullException(nameof(hierarchyName), "Name cannot be blank.");

    return new HierarchyCacheItem
           {
             Name = hierarchyName,
             CanRead = false,
             CanWrite = false,
             ExistsInOLAPServer = false,
             Etag = null
           };
  }

    public List<string> GetHierarchyNames()
    {
        return GetHierarchies().Select(hierarchy => hierarchy.Name).ToList();
    }

    public List<HierarchyCacheItem> GetHierarchies()
    {
      lock (_lock)
        return CachedHierarchies
                  .Values
                  .Where(hierarchy => hierarchy.ExistsInOLAPServer)
                  .ToList();
    }

    public void DestroyHierarchyCache()
    {
      lock (_lock)
      {
        CachedHierarchies = new Dictionary<string, HierarchyCacheItem>(CacheUtils.CacheKeyComparer);
      }
    }

    /// <summary>
    /// The key is the raw name; case and spacing matches come from the dictionary's comparer.
    /// </summary>
    private static string GetHierarchyKey(string hierarchyName)
    {
        return hierarchyName;
    }
}
