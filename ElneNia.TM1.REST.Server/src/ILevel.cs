namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A level of a hierarchy.
/// </summary>
public interface ILevel
{
    string Name { get; }
    string UniqueName { get; }
    int Number { get; }
    int ElementCount { get; }
}
