/*
 * Serves dimension, subset and element metadata from a TM1 metadata wrapper and caches some of the
 * answers per instance. Every public method forwards to the wrapper held in _connection. Dimension
 * lists, subset names, subset element names and subset aliases are memoised in private collections
 * until ClearCache replaces them. TestConnection reconnects through the stored connection when the
 * wrapper reports it is not connected, and later calls then use the new wrapper while cached
 * entries stay. Dispose disconnects the last connected server at most once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Metadata;

/// <inheritdoc cref="ITM1SubsetService"/>
public class TM1SubsetService : ITM1SubsetService, IDisposable
{
    private readonly ILogger _logger;
    private readonly TM1StoredConnection _storedConnection;

    /// <summary>
    /// An empty list means not fetched yet, so a server that reports no dimensions is asked again
    /// on every call.
    /// </summary>
    private List<string> _getDimensionNamesControlCache = new();
    private List<string> _getDimensionNamesCache = new();
    /// <summary>
    /// Keyed by dimension name; each cached list begins with "All".
    /// </summary>
    private Dictionary<string, List<string>> _getSubsetsCache = new();
    /// <summary>
    /// Keyed by "dimension_subset_alias". A null alias leaves a trailing underscore, e.g.
    /// "Region_Top_".
    /// </summary>
    private Dictionary<string, List<string>> _getSubsetElementsCache = new();
    /// <summary>
    /// Keyed by "dimension_subset" with no alias part, e.g. "Region_Top".
    /// </summary>
    private Dictionary<string, string> _getSubsetAliasCache = new();
    private readonly ICWHarLoggingFactory _harLoggingFactory;

    /// <summary>
    /// Replaced by TestConnection after a reconnect; the second constructor supplies it directly.
    /// </summary>
    private ITM1MetadataWrapper _connection;
    /// <summary>
    /// Stays null when the wrapper-only constructor is used, so Dispose then has nothing to
    /// disconnect.
    /// </summary>
    private IServer _lastConnectedServer;
    private bool _disposed;

    public TM1SubsetService(TM1StoredConnection storedConnection, ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        _storedConnection = storedConnection;
        _logger = logger;
        _harLoggingFactory = harLoggingFactory;
        // Connects at construction. The server is kept so that Dispose can disconnect it, and the
        // wrapper is built around it.
        _lastConnectedServer = _storedConnection.Connect(ConnectionTypeEnum.TM1, logger, _harLoggingFactory);
        _connection = new NativeRestTM1MetadataWrapper(_lastConnectedServer);
    }

    /// <summary>
    /// Uses a ready wrapper without connecting; _storedConnection, _logger and _lastConnectedServer
    /// stay null.
    /// </summary>
    public TM1SubsetService(ITM1MetadataWrapper connection)
    {
        _connection = connection;
    }

    /// <inheritdoc cref="ITM1SubsetService.TestConnection"/>
    public void TestConnection()
    {
        try
        {
            _connection.TestConnection();
        }
        catch (TM1NotConnectedException)
        {
            // Only a not-connected failure triggers one reconnect. Any exception from the repeated
            // test reaches the caller.
            _lastConnectedServer = _storedConnection.Connect(ConnectionTypeEnum.TM1, _logger, _harLoggingFactory);
            _connection = new NativeRestTM1MetadataWrapper(_lastConnectedServer);
            _connection.TestConnection();
        }
    }

    /// <inheritdoc cref="IDisposable.Dispose"/>
    public void Dispose()
    {
        try
        {
            // The flag turns repeated Dispose calls into no-ops. Errors from Disconnect are
            // swallowed, and finally still sets the flag.
            if (!_disposed)
                _lastConnectedServer?.Disconnect();
        }
        catch
        {
        }
        finally
        {
            _disposed = true;
        }
    }

    /// <inheritdoc cref="ITM1SubsetService.ClearCache"/>
    public void ClearCache()
    {
        // Replaces the collections instead of clearing them, so lists already returned to callers
        // keep their contents.
        _getDimensionNamesControlCache = new List<string>();
        _getDimensionNamesCache = new List<string>();
        _getSubsetsCache = new Dictionary<string, List<string>>();
        _getSubsetElementsCache = new Dictionary<string, List<string>>();
        _getSubsetAliasCache = new Dictionary<string, string>();
    }

    /// <inheritdoc cref="ITM1SubsetService.GetDimensionNames"/>
    public List<string> GetDimensionNames(bool includeControlDimensions = false)
    {
        // Each flag value has its own cache, and every later call returns the same list instance,
        // so changes a caller makes to it show up in the cache.
        if (includeControlDimensions)
        {
            if (_getDimensionNamesControlCache.Count == 0) _getDimensionNamesControlCache = _connection.GetDimensions(true);
            return _getDimensionNamesControlCache;
        }

        if (_getDimensionNamesCache.Count == 0) _getDimensionNamesCache = _connection.GetDimensions(false);
        return _getDimensionNamesCache;
    }

    /// <inheritdoc cref="ITM1SubsetService.GetElementAttributesForDimension"/>
    public List<AttributeInfo> GetElementAttributesForDimension(string dimensionName)
    {
        // Attributes on a dimension require the dimension specific element attributes - because defined attributes
        // are enforced at element level - but will return default _all the dimension level attributes defined anyway
        var sourceTm1Attributes = _connection.GetElementAttributeDefinitions(dimensionName);

        // Only String and Alias are mapped; every other type becomes Numeric. The result is not
        // cached.
        var clientList = new List<AttributeInfo>(sourceTm1Attributes.Count);
        foreach (var attribute in sourceTm1Attributes)
            clientList.Add(new AttributeInfo
            {
                Name = attribute.Name,
                Type = attribute.Type == AttributeType.String
                    ? AttributeTypes.String
                    : attribute.Type == AttributeType.Alias
                        ? AttributeTypes.Alias
                        : AttributeTypes.Numeric
            });

        return clientList;
    }

    /// <inheritdoc cref="ITM1SubsetService.GetSubsets"/>
    public List<string> GetSubsets(string dimensionName)
    {
        // The REST does not return the All subset - so adding it manually to the result.
        if (!_getSubsetsCache.ContainsKey(dimensionName))
        {
            // Insert changes the list the wrapper returned, and that list is cached and shared,
            // e.g. [Top, Bottom] becomes [All, Top, Bottom].
            var subsetNames = _connection.GetSubsets(dimensionName);
            subsetNames.Insert(0, "All");
            _getSubsetsCache[dimensionName] = subsetNames;
        }

        return _getSubsetsCache[dimensionName];
    }

    /// <inheritdoc cref="ITM1SubsetService.GetSubsetElements"/>
    public List<string> GetSubsetElements(string dimension, string subset, string alias = null)
    {
        // Includes the alias so that the same subset under different aliases is cached separately,
        // e.g. "Region_Top_Code" and "Region_Top_".
        var cacheKey = $"{dimension}_{subset}_{alias}";
        if (!_getSubsetElementsCache.ContainsKey(cacheKey))
            _getSubsetElementsCache[cacheKey] = _connection.GetSubsetElements(dimension, subset, alias);

        return _getSubsetElementsCache[cacheKey];
    }

    /// <inheritdoc cref="ITM1SubsetService.GetSubsetElementsInfo"/>
    public List<ElementInfo> GetSubsetElementsInfo(string dimension, string subset, string alias = null)
    {
        // A missing alias is fetched from the server on every call, bypassing
        // _getSubsetAliasCache; a caller-supplied alias is used as given.
        alias ??= _connection.GetSubsetAlias(dimension, subset);

        // The axis is requested with no alias; the resolved alias is applied during parsing
        // instead. The result is not cached.
        var axis = _connection.GetSubsetAsAxisSet(dimension, subset, null);

        return ParseAxisToElements(axis, alias, false);
    }

    /// <inheritdoc cref="ITM1SubsetService.GetSubsetElementsCount"/>
    public int GetSubsetElementsCount(string dimension, string subset)
    {
        // Not cached; each call reaches the server.
        return _connection.GetSubsetElementsCount(dimension, subset);
    }

    /// <inheritdoc cref="ITM1SubsetService.SubsetExists"/>
    public bool SubsetExists(string dimension, string subset)
    {
        return _connection.SubsetExists(dimension, subset);
    }

    /// <inheritdoc cref="ITM1SubsetService.GetElementsFromMdx"/>
    public List<string> GetElementsFromMdx(string dimension, string mdxExpr, string alias = null)
    {
        // Not cached, unlike GetSubsetElements.
        return _connection.GetElementsFromMdx(dimension, mdxExpr, alias);
    }

    /// <inheritdoc cref="ITM1SubsetService.GetElementsInfoFromMdx"/>
    public List<ElementInfo> GetElementsInfoFromMdx(string mdxExpr, string dimension = null, string alias = null, bool expandAbove = false)
    {
        // The same expandAbove flag controls both the request and the parsing of the result.
        var axis = _connection.GetMdxAsAxisSet(mdxExpr, dimension, alias, expandAbove);

        return ParseAxisToElements(axis, alias, expandAbove);
    }

    /// <inheritdoc cref="ITM1SubsetService.GetElementsCountFromMdx"/>
    public int GetElementsCountFromMdx(string dimension, string mdxExpr)
    {
        return _connection.GetElementsCountFromMdx(dimension, mdxExpr);
    }

    /// <inheritdoc cref="ITM1SubsetService.GetSubsetAlias"/>
    public string GetSubsetAlias(string dimension, string subset)
    {
        var subsetKey = dimension + "_" + subset;
        if (!_getSubsetAliasCache.ContainsKey(subsetKey))
            _getSubsetAliasCache[subsetKey] = _connection.GetSubsetAlias(dimension, subset);

        return _getSubsetAliasCache[subsetKey];
    }

    /// <summary>
    /// Builds one ElementInfo per tuple from its first member only, in axis order; an axis with no
    /// tuples gives an empty list.
    /// </summary>
    private List<ElementInfo> ParseAxisToElements(Axis axis, string alias, bool expandAbove = false)
    {
        var clientDataObjects = new List<ElementInfo>();

        foreach (var tuple in axis.Tuples)
        {
            var clientElement = TM1MetadataUtils.GetElementInfoFromTupleMember(tuple.Members[0], null, null,
                expandAbove, alias);
            clientDataObjects.Add(clientElement);
        }

        return clientDataObjects;
    }
}
