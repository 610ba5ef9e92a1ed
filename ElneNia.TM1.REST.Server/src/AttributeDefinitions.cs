/*
 * Lazily loaded, cached list of attribute definitions fetched over a REST connection from a path
 * given at construction. The count, both indexers and the enumerator each call PopulateAttributes
 * while the cache is empty. That method issues one blocking GET and stores the parsed list and its
 * count together; on failure it leaves both unset, so the next access tries again. Refresh clears
 * the cache so the following access reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.RESTUtils.JSONToken;

namespace ElneNia.TM1.REST.Server;

public class AttributeDefinitions : IAttributeDefinitions, IDisposable, IEnumerable<IAttributeDefinition>
{
    private readonly RESTConnection? _connection;
    private readonly string _restPathToDefinitions;
    
    private uint? _count;
    private List<IAttributeDefinition>? _items;
    private bool _disposed;

    private AttributeDefinitions()
    {
        _disposed = false;
        this.Refresh();
    }

    /// <summary>
    /// Chains to the private constructor first, so its Refresh runs before the connection and path
    /// are stored; nothing is fetched until a member is read.
    /// </summary>
    internal AttributeDefinitions(RESTConnection? cachedConnection, string definitionsPath) : this()
    {
        _connection = cachedConnection;
        _restPathToDefinitions = definitionsPath;
    }

    public uint Count
    {
        get
        {
            if (!_count.HasValue)
                PopulateAttributes();
            // A skipped or failed load leaves _count null, so this reports 0 rather than throwing.
            return _count.GetValueOrDefault();
        }
    }

    public IAttributeDefinition this[int index]
    {
        get
        {
            if (_items == null)
                PopulateAttributes();
            if (_items != null && index >= 0 && index < _items.Count)
                return _items[index];
            throw new IndexOutOfRangeException("Attribute definition not found at index: " + index);
        }
    }

    public IAttributeDefinition this[string name]
    {
        get
        {
            if (_items == null)
                PopulateAttributes();
            // Names are compared after both pass through StripSpacesFromString and invariant
            // lowercasing. List.Find returns null when nothing matches, so an unknown name does
            // not throw; the exception below is reached only when the load left _items null.
            if (_items != null)
                return _items.Find(i => StringHelperFunctions.StripSpacesFromString(i.Name).ToLowerInvariant() == StringHelperFunctions.StripSpacesFromString(name).ToLowerInvariant());
            throw new ArgumentOutOfRangeException("Attribute definition not found: " + name);
        }
    }

    public IEnumerator<IAttributeDefinition> GetEnumerator()
    {
        if (_items == null)
            PopulateAttributes();

        return _items!.GetEnumerator();
    }

    IEnumerator<IAttributeDefinition> IEnumerable<IAttributeDefinition>.GetEnumerator()
    {
        return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public void Refresh()
    {
        _count = null;
        _items = null;
    }

    private void PopulateAttributes()
    {
        if (_count.HasValue && _items != null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_restPathToDefinitions))
        {
            return;
        }
        if (_connection != null)
        {
            // call the endpoint to get all attribute definitions
            AttributeDefinitionsGetTask? definitionsResponse =
                RESTFactory.RunSingleGetQuery<AttributeDefinitionsGetTask>(
                    _connection,
                    default,
                    "AttributeDefinitions",
                    _restPathToDefinitions,
                    RESTCallPreflightCheckLevel.CheckConnectionAndAuth,
                    false,
                    true).ConfigureAwait(false).GetAwaiter().GetResult();
            try
            {
                RESTTools.CheckForAndThrowRestResponseException(definitionsResponse);
                // Only a task that validates and parsed without error updates the cache; a null
                // parsed value becomes an empty list, so a count of 0 still marks the cache as
                // loaded.
                if (definitionsResponse?.ValidateTask() == true && definitionsResponse.ResponseParseException == null)
                {
                    _items = definitionsResponse.ParsedResponseValue ?? [];
                    _count = (uint)_items!.Count;
                }
            }
            finally
            {
                // Sits in finally, so the response is released whether or not the check above
                // throws.
                definitionsResponse?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
        }
    }
}
