namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This model represents a complete query abstraction on <see cref="JournalEntryDescriptorDto"/> instances.
/// It allows for the organization of both input parameters and input filters, along with a desired sort order,
/// that can be applied against a cube.
/// </summary>
public class JournalEntryQueryDto
{
    /// <summary>
    /// The list of journal entry filters to apply to a query.
    /// </summary>
    public List<JournalEntryFilterDto> Filters { get; set; } = [];
    
    /// <summary>
    /// The journal entry sort option to apply to a query.
    /// </summary>
    public JournalEntrySortOption SortOption { get; set; }
}
