namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The type of a member.
/// </summary>
public enum MemberType
{
    /// <summary>
    /// Zero is Unknown, so a default value never reads as a real type.
    /// </summary>
    Unknown = 0,
    Regular = 1,
    All = 2,
    Measure = 3,
    Formula = 4
}
