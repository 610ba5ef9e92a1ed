/*
 * AttributeValue is an immutable name, type and value triple that also serves as an attribute
 * definition. AttributeValues is a lazily filled list of such values, read by position, by name or
 * by enumeration. Each of these calls PopulateAttributes when the list is empty, and Refresh
 * clears the list so the next access fills it again.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.RESTUtils.JSONToken;

namespace ElneNia.TM1.REST.Server;

public class AttributeValue : IAttributeValue, IAttributeDefinition
{
    public AttributeValue(string name, AttributeType type, object value)
    {
        Name = name;
        Type = type;
        Value = value;
    }

    public string Name { get; }

    public AttributeType Type { get; }

    public object Value { get; }
}

/// <summary>
/// Class that embodies a collection of AttributeValue instances, each accessed by a
/// key string.
/// Items may be accessed by index integer or string key, using the [] operator.
/// </summary>
public class AttributeValues : IAttributeValues, IDisposable, IEnumerable<IAttributeValue>
{
    private readonly RESTConnection _connection;
    private readonly string _restPathToParentObject;
    private readonly IAttributeDefinitions _attributeDefinitions;
    
    private uint? _count;
    private List<IAttributeValue> _items;
    private bool _disposed;

    private AttributeValues()
    {
        _disposed = false;
    }

    internal AttributeValues(RESTConnection cachedConnection, string parentObjectPath, IAttributeDefinitions definitions) : this()
    {
        _connection = cachedConnection;
        _restPathToParentObject = parentObjectPath;
    }

    public IAttributeValue this[int index]
    {
        get
        {
            if (_items == null)
                PopulateAttributes();
            if (_items is not null && index >= 0 && index < _items.Count)
                return _items[index];
            // A negative or too-large index throws ArgumentOutOfRangeException, unlike the
            // IndexOutOfRangeException thrown by the definitions collection.
            throw new ArgumentOutOfRangeException("Attribute value not found at index: " + index);
        }
    }

    public IAttributeValue this[string name]
    {
        get
        {
            if (_items == null)
                PopulateAttributes();
            if (_items is not null)
                return _items.Find(i => StringHelperFunctions.StripSpacesFromString(i.Name).ToLowerInvariant() == StringHelperFunctions.StripSpacesFromString(name).ToLowerInvariant());
            throw new ArgumentOutOfRangeException("Attribute value not found: " + name);
        }
    }

    // get an IEnumerator of IAttributeValue
    public IEnumerator<IAttributeValue> GetEnumerator()
    {
        if (_items == null)
            PopulateAttributes();

        // _items is non-null here because PopulateAttributes assigns it whenever it was null.
        return _items!.GetEnumerator();
    }

    IEnumerator<IAttributeValue> IEnumerable<IAttributeValue>.GetEnumerator()
    {
        return GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public void Refresh()
    {
        // Clearing both fields makes the next indexer or enumerator access run PopulateAttributes
        // again.
        _count = null;
        _items = null;
    }

    private void PopulateAttributes()
    {
        if (_count.HasValue && _items != null)
        {
            return;
        }

        _count = 0;
        _items = [];
    }

    /// <summary>
    /// called when this object is being disposed of
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
        }
    }
}
