namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A member of a cellset axis, linked to its element.
/// </summary>
public interface IMember
{
    string Name { get; }
    int Ordinal { get; }
    MemberType Type { get; }
    string UniqueName { get; }
    IElement Element { get; }
}
