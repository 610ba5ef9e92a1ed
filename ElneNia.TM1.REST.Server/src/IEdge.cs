namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A parent-child link of a hierarchy with the child's weight.
/// </summary>
public interface IEdge
{
    string ParentName { get; }
    string ChildName { get; }
    double Weight { get; }
}
