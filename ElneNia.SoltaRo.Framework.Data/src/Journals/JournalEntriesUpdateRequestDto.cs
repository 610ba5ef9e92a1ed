namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This model represents a request to update the status of a given list of journal entries, if possible.
/// </summary>
public class JournalEntriesUpdateRequestDto
{
    /// <summary>
    /// Initializes a new instance of a journal entries update request data transfer object.
    /// </summary>
    public JournalEntriesUpdateRequestDto()
    {
        // Both collections start empty rather than null, so callers can add entries or enumerate
        // them without a null check. An empty request updates nothing.
        this.SessionElements = [];
        this.EntryActions = [];
    }

    /// <summary>
    /// This contains key-value pairs of journal entries, keyed by entry number that must be unique across the session.
    /// </summary>
    public Dictionary<string, string> SessionElements { get; set; }

    /// <summary>
    /// This contains key-value pairs of actions to take for given journal entries, keyed by entry number that must be unique
    /// across the session.
    /// </summary>
    public Dictionary<string, JournalEntryAction> EntryActions { get; set; }
}
