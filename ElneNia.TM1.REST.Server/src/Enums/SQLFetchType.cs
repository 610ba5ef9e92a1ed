namespace ElneNia.TM1.REST.Server.Enums;

/// <summary>
///     The type of SQL fetch to use.
/// </summary>
public enum SQLFetchType
{
    /// <summary>
    ///     Use SQLExtendedFetch to fetch rows.
    /// </summary>
    ExtendedFetch = 1,

    /// <summary>
    ///     Use SQLFetchScroll to fetch rows (ODBC 64-bit driver only).
    /// </summary>
    FetchScroll = 2,

    /// <summary>
    ///     Use SQLFetch to fetch rows
    /// </summary>
    Fetch = 3
}
