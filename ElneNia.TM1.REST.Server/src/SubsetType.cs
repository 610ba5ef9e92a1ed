namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The visibility of a subset.
/// </summary>
public enum SubsetType
{
    /// <summary>
    /// Session subsets live only as long as the session that created them.
    /// </summary>
    Public = 0,
    Private = 1,
    Session = 2
}
