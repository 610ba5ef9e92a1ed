namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The type of an element; the values are the server's codes.
/// </summary>
public enum ElementType
{
    Numeric = 1,
    String = 2,
    Consolidated = 3
}
