namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This model represents the result of a journal entry update operation.  It encapsulates both
/// success and failure instances, and indicates whether an approval, post, or unpost action
/// resulted in a viable journal entry status transition.
/// </summary>
public class JournalEntryUpdateResultDto
{
    /// <summary>
    /// The original user-provided entry number for this operation.
    /// </summary>
    public string OriginalEntryNumber { get; set; }
    
    /// <summary>
    /// The requested action for this operation.
    /// </summary>
    public JournalEntryAction RequestedAction { get; set; }
    
    /// <summary>
    /// True if the update request succeeded.
    /// </summary>
    public bool UpdateResult { get; set; }
    
    /// <summary>
    /// If the update request failed, an error message will typically accompany this field.
    /// </summary>
    public string UpdateErrorMessage { get; set; }
    
    /// <summary>
    /// The new entry header information for this request.
    /// </summary>
    public JournalEntryDescriptorDto NewEntryDescriptor { get; set; }
}
