/*
 * Holds users, cubes and dimensions read from one OLAP connection in three dictionaries under one
 * lock, along with a validity flag and the name of the user they belong to. ClearCache swaps in
 * empty dictionaries and resets both values, so everything must be loaded again. Items are built
 * from the template methods and stored with AddOrUpdate, where a repeated name replaces the
 * earlier item.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Cache;

/// <summary>
/// Per-connection cache of the OLAP server's users, cubes and dimensions. Names match ignoring case
/// and spaces; lists hold only the objects that exist on the server.
/// </summary>
public class OLAPMetadataCache
{
    private readonly object _lock = new();
    private Dictionary<string, UserCacheItem> _users = new(CacheUtils.CacheKeyComparer);
    private Dictionary<string, CubeCacheItem> _cubes = new(CacheUtils.CacheKeyComparer);
    private Dictionary<string, DimensionCacheItem> _dimensions = new(CacheUtils.CacheKeyComparer);

    /// <summary>
    /// Nothing in this class sets this flag to true; ClearCache only resets it.
    /// </summary>
    public bool CacheIsValid { get; set; }

    public string CurrentUserName { get; set; }

    public void ClearCache()
    {
        lock (_lock)
        {
            // The new dictionaries keep CacheKeyComparer, so names match the same way after
            // clearing as before.
            _users = new Dictionary<string, UserCacheItem>(CacheUtils.CacheKeyComparer);
            _cubes = new Dictionary<string, CubeCacheItem>(CacheUtils.CacheKeyComparer);
            _dimensions = new Dictionary<string, DimensionCacheItem>(CacheUtils.CacheKeyComparer);
            CacheIsValid = false;
            CurrentUserName = null;
        }
    }

    public UserCacheItem GetNewUserTemplate(string userName) => new() { Name = userName };

    public void AddOrUpdateUser(UserCacheItem user)
    {
        if (user == null || string.IsNullOrWhiteSpace(user.Name)) return;
        lock (_lock) _users[user.Name] = user;
    }

    public List<UserCacheItem> GetUsers() => _users.Values.Where(u => u.ExistsInOLAPServer).ToList();

    public CubeCacheItem GetNewCubeTemplate(string cubeName) => new() { Name = cubeName };

    public void AddOrUpdateCube(CubeCacheItem cube)
    {
        if (cube == null || string.IsNullOrWhiteSpace(cube.Name)) return;
        lock (_lock) _cubes[cube.Name] = cube;
    }

    public List<CubeCacheItem> GetCubes() => _cubes.Values.Where(c => c.ExistsInOLAPServer).ToList();

    /// <summary>
    /// Names are taken from the stored items, so they appear with the casing they were stored with.
    /// </summary>
    public List<string> GetCubeNames() => GetCubes().Select(c => c.Name).ToList();

    /// <summary>
    /// Returns the cached cube even when it is not marked ExistsInOLAPServer, unlike GetCubes. A
    /// blank name gives null.
    /// </summary>
    public CubeCacheItem GetCube(string cubeName) =>
        !string.IsNullOrWhiteSpace(cubeName) && _cubes.TryGetValue(cubeName, out var cube) ? cube : null;

    public DimensionCacheItem GetNewDimensionTemplate(string dimensionName) => new() { Name = dimensionName };

    public void AddOrUpdateDimension(DimensionCacheItem dimension)
    {
        if (dimension == null || string.IsNullOrWhiteSpace(dimension.Name)) return;
        lock (_lock) _dimensions[dimension.Name] = dimension;
    }

    public List<DimensionCacheItem> GetDimensions() => _dimensions.Values.Where(d => d.ExistsInOLAPServer).ToList();

    public List<string> GetDimensionNames() => GetDimensions().Select(d => d.Name).ToList();

    public bool IsDimensionInCache(string dimensionName) =>
        !string.IsNullOrWhiteSpace(dimensionName) && _dimensions.ContainsKey(dimensionName);

    public DimensionCacheItem GetDimension(string dimensionName)
    {
        if (string.IsNullOrWhiteSpace(dimensionName)) return null;
        lock (_lock) return _dimensions.TryGetValue(dimensionName, out var dimension) ? dimension : null;
    }
}
