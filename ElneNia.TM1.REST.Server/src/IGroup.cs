namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A security group of the server.
/// </summary>
public interface IGroup
{
    string Name { get; }
    string DisplayName { get; }
    bool IsBuiltIn { get; }
    void Refresh();
}
