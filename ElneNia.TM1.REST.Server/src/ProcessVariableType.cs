namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The type of a process variable.
/// </summary>
public enum ProcessVariableType
{
    /// <summary>
    /// None is zero, so an unset variable has no type.
    /// </summary>
    None = 0,
    String = 1,
    Numeric = 2
}
