using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     An element of a hierarchy, with its type, level, attribute values and child edges.
/// </summary>
public interface IElement
{
    Dictionary<string, object> AttributeValues { get; }
    int Index { get; }
    int Level { get; }
    string Name { get; }
    ElementType Type { get; }
    string UniqueName { get; }
    List<Edge> Components { get; }
}
