namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The authentication modes of a server.
/// </summary>
[Flags]
public enum ServerAuthenticationMode
{
    None = 0,
    /// <summary>
    /// Flags: NativeOrIntegrated is 3, so a server can report more than one mode at once.
    /// </summary>
    Native = 1,
    Integrated = 2,
    NativeOrIntegrated = Native | Integrated,
    Cam = 4,
    Bearer = 8
}
