namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The administrative rights of a user.
/// </summary>
[Flags]
public enum UserTypes
{
    /// <summary>
    /// Admin is 6, SecurityAdmin and DataAdmin together, so test it with HasFlag.
    /// </summary>
    NotAnAdmin = 1,
    SecurityAdmin = 2,
    DataAdmin = 4,
    OperationsAdmin = 8,
    Admin = SecurityAdmin | DataAdmin
}
