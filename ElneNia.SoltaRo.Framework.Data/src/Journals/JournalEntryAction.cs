namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This enumeration identifies actions that can be taken with respect to a journal entry, e.g. approve, post, unpost, etc.
/// </summary>
public enum JournalEntryAction
{
    /// <summary>
    /// Approving a journal entry permits it to be posted.
    /// </summary>
    Approve,
    
    /// <summary>
    /// Posting a journal entry writes it to the underlying cube.
    /// </summary>
    Post,
    
    /// <summary>
    /// Unposting a journal entry removes it from the underlying cube.
    /// </summary>
    Unpost,
    
    /// <summary>
    /// Making a journal entry current promotes a journal entry to current status, after a previous
    /// entry with a matching unique header combination has been promoted to historical.
    /// </summary>
    MakeCurrent,
    
    /// <summary>
    /// Reversing a journal entry wipes it from the cube and makes it editable, but does not yet
    /// create its reversing entries.
    /// </summary>
    Reverse,

    /// <summary>
    /// Deleting a journal entry (the app server's delete endpoint sends this action).
    /// </summary>
    Delete
}
