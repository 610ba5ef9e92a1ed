namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This enumeration represents journal entry statuses.
/// </summary>
public enum JournalEntryStatus
{
    /// <summary>
    /// The entry is unsaved (being created).
    /// </summary>
    Unsaved,
    
    /// <summary>
    /// The entry has been saved but not approved or posted.
    /// </summary>
    Saved,
    
    /// <summary>
    /// The entry has been approved.
    /// </summary>
    Approved,
    
    /// <summary>
    /// The entry has been posted.
    /// </summary>
    Posted,
    
    /// <summary>
    /// The entry has been marked for deletion.
    /// </summary>
    Deleted,    
    
    /// <summary>
    /// The entry has been unposted, and can be deleted next.
    /// </summary>
    Unposted,

    /// <summary>
    /// The entry failed validation (listed by the web app's journal reports).
    /// </summary>
    Invalid
}
