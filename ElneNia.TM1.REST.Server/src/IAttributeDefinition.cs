using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The name and type of an attribute.
/// </summary>
public interface IAttributeDefinition
{
    string Name { get; }
    AttributeType Type { get; }
}

/// <summary>
///     The attribute definitions of an object, by index or name.
/// </summary>
public interface IAttributeDefinitions : IEnumerable<IAttributeDefinition>
{
    uint Count { get; }
    IAttributeDefinition this[int index] { get; }
    IAttributeDefinition this[string name] { get; }
    void Refresh();
}
