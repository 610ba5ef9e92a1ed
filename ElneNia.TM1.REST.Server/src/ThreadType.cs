namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The type of a server thread.
/// </summary>
public enum ThreadType
{
    /// <summary>
    /// Zero is Unknown, matching ThreadState.
    /// </summary>
    Unknown = 0,
    User = 1,
    Worker = 2,
    Chore = 3,
    System = 4
}

/// <summary>
///     Filters for server threads by type.
/// </summary>
[Flags]
public enum ThreadTypeFilters
{
    /// <summary>
    /// Filter bits start at 1; NonUser is 28 and All is 31.
    /// </summary>
    Unknown = 1,
    User = 2,
    Worker = 4,
    Chore = 8,
    System = 16,
    NonUser = Worker | Chore | System,
    All = Unknown | User | NonUser
}
