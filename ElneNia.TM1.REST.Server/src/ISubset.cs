namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A subset of a dimension.
/// </summary>
public interface ISubset
{
    /// <summary>
    /// ElementCount and ElementList describe the resolved members, while Expression holds the
    /// definition they came from.
    /// </summary>
    string Name { get; }
    string UniqueName { get; }
    string SelectedAlias { get; }
    string Expression { get; }
    SubsetType Type { get; }
    int ElementCount { get; }
    bool ExpandAbove { get; }
    List<string> ElementList { get; }
}
