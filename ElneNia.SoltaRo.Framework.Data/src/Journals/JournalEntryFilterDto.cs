namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This model represents a single filter applied to a journal entry query.
/// </summary>
public class JournalEntryFilterDto
{
    /// <summary>
    /// The type of filter to apply.
    /// </summary>
    public JournalEntryFilterType FilterType { get; set; }
    
    /// <summary>
    /// The search option to use in this filter.
    /// </summary>
    public JournalEntryFilterOption FilterOption { get; set; }

    /// <summary>
    /// The main parameter, frequently a <see cref="string"/>, for this filter.
    /// </summary>
    public string FilterParameter1 { get; set; }
    
    /// <summary>
    /// The secondary optional parameter, frequently a <see cref="string"/>, for this filter.
    /// </summary>
    public string FilterParameter2 { get; set; }
    
    /// <summary>
    /// The filter dimension reference, if applicable.
    /// </summary>
    public string FilterDimension { get; set; }
}
