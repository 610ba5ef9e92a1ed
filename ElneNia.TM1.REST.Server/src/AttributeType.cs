namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The type of an attribute; the values are the server's codes.
/// </summary>
public enum AttributeType
{
    Numeric = 0,
    String = 1,
    Alias = 2
}
