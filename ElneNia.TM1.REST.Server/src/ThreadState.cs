namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The state of a server thread.
/// </summary>
public enum ThreadState
{
    /// <summary>
    /// Zero is Unknown, so an unparsed state never reads as a real one.
    /// </summary>
    Unknown = 0,
    Idle = 1,
    Run = 2,
    Commit = 3,
    Rollback = 4,
    Wait = 5,
    Login = 6
}

/// <summary>
///     Filters for server threads by state.
/// </summary>
[Flags]
public enum ThreadStateFilters
{
    /// <summary>
    /// Filter bits start at 1 and Unknown takes a bit; All is 127.
    /// </summary>
    Unknown = 1,
    Idle = 2,
    Run = 4,
    Commit = 8,
    Rollback = 16,
    Wait = 32,
    Login = 64,
    Active = Run | Commit | Rollback | Wait | Login,
    All = Unknown | Idle | Active
}
