namespace ElneNia.TM1.REST.Server.Enums;

/// <summary>
///     The defines whether IPv4 or IPv6 is used.
/// </summary>
public enum IPVersion
{
    /// <summary>
    ///     Indicates that TM1 should use IPv4
    /// </summary>
    IPv4 = 1,

    /// <summary>
    ///     Indicates that TM1 should use IPv6
    /// </summary>
    IPv6 = 2,

    /// <summary>
    ///     Indicates that TM1 should use both IPv4 and IPv6
    /// </summary>
    Dual = 3
}
