namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This enumeration represents sorting order options while querying for journal entries.
/// </summary>
public enum JournalEntrySortType
{
    /// <summary>
    /// The natural, underlying OLAP server order is retrieved.
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Entries are by journal entry number order.
    /// </summary>
    EntryNumberSort = 1,
    
    /// <summary>
    /// Entries are sorted by most recently updated entry.
    /// </summary>
    EntryDateSort = 2    
}
