namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// A standard sort option used for journal entry querying.
/// </summary>
public class JournalEntrySortOption
{
    /// <summary>
    /// The type of sorting to apply to a journal entry query.
    /// </summary>
    public JournalEntrySortType SortType { get; set; }
    
    /// <summary>
    /// Whether the query's sort order should be ascending (true) or descending (false).
    /// </summary>
    public bool SortAscending { get; set; }
}
