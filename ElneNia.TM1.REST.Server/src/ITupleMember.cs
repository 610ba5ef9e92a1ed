namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A member of a tuple, with its display information.
/// </summary>
public interface ITupleMember : IMember
{
    /// <summary>
    /// The raw display flags are kept as the server's integers, for the member itself and for the
    /// level above.
    /// </summary>
    int RawDisplayInfo { get; }
    int RawDisplayInfoAbove { get; }
}
