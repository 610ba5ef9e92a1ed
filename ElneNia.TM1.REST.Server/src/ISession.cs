namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A session on a server.
/// </summary>
public interface ISession
{
    /// <summary>
    /// Context is the session context string sent with requests.
    /// </summary>
    long Id { get; }
    string Context { get; }
    IUser User { get; }
}
