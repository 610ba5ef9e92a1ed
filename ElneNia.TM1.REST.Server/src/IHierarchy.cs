using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A hierarchy of a dimension, with its levels and attribute definitions.
/// </summary>
public interface IHierarchy
{
    string Name { get; set; }
    string UniqueName { get; }
    int ElementCount { get; }
    IElement AllElement { get; }
    IElement DefaultElement { get; }
    List<ILevel> Levels { get; }
    IAttributeDefinitions ElementAttributes { get; }
    IAttributeDefinitions SubsetAttributes { get; }
}
