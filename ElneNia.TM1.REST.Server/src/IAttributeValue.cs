using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The value of one attribute.
/// </summary>
public interface IAttributeValue
{
    string Name { get; }
    AttributeType Type { get; }
    object Value { get; }
}

/// <summary>
///     The attribute values of an object, by index or name.
/// </summary>
public interface IAttributeValues : IEnumerable<IAttributeValue>
{
    IAttributeValue this[int index] { get; }
    IAttributeValue this[string name] { get; }
    void Refresh();
}
