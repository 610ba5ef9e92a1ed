using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A dimension with its hierarchies.
/// </summary>
public interface IDimension
{
    string Name { get; }
    string UniqueName { get; }
    IHierarchy DefaultHierarchy { get; }
    List<IHierarchy> Hierarchies { get; }
    void Refresh();
}
