namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This model represents a concise journal entry descriptor.  A journal entry can be described by its metadata
/// without necessarily have to pull everything associated with it.  For a high-level overview, this is
/// a lightweight way to understand a journal entry.
/// </summary>
public class JournalEntryDescriptorDto
{
    /// <summary>
    /// The entry's number that is unique to the entire cube.
    /// </summary>
    public string EntryNumber { get; set; }
    
    /// <summary>
    /// The entry's description as per its header.
    /// </summary>
    public string Description { get; set; }
    
    /// <summary>
    /// The journal entry's group header.
    /// </summary>
    public string Group { get; set; }
    
    /// <summary>
    /// The entry's current workflow status.
    /// </summary>
    public JournalEntryStatus Status { get; set; }
    
    /// <summary>
    /// The last posting author of the journal entry.
    /// </summary>
    public string LastAuthor { get; set; }
    
    /// <summary>
    /// The last updated date for the journal entry.
    /// </summary>
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// The intercompany batch that generated this entry, if any.
    /// </summary>
    public string IntercoBatchId { get; set; }
}
