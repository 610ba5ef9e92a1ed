namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A session that belongs to a user.
/// </summary>
public interface IUserSession
{
    /// <summary>
    /// The session id is typed object, so callers must not assume a numeric type.
    /// </summary>
    object SessionId { get; }
    User User { get; }
}
