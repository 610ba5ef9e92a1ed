namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A user of a server.
/// </summary>
public interface IUser
{
    /// <summary>
    /// Enabled and IsActive are separate, since a user can be enabled but not signed in.
    /// </summary>
    string Name { get; }
    string DisplayName { get; }
    UserTypes Type { get; }
    bool Enabled { get; }
    bool IsActive { get; }
}
