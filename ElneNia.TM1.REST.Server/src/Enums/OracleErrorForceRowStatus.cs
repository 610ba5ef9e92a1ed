namespace ElneNia.TM1.REST.Server.Enums;

/// <summary>
///     The set of options used for detection of forced row status
/// </summary>
public enum OracleErrorForceRowStatus
{
    /// <summary>
    ///     Autodetect ODBC version from the query, if ODBC v3 then use Default, if ODBC v2 then use UseSQLULEN. (Default)
    /// </summary>
    AutoDetect = 0,

    /// <summary>
    ///     Assume that the row status is SQLULEN, (ODBC 3.x driver).
    /// </summary>
    Default = 1,

    /// <summary>
    ///     Assume that the row status is SQLUSMALLINT, (ODBC 2.x driver).
    /// </summary>
    UseSQLULEN = 2
}
