using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Attributes;

namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This enumeration represents the various types of journal entry filter dimensions.
/// </summary>
public enum JournalEntryFilterType
{
    /// <summary>
    /// A filter on the "Entry Number" dimension.
    /// </summary>
    [FilterDimension(JournalEntryWorkflowConstants.JournalEntryNumberDimension)]
    EntryNumber,
    
    /// <summary>
    /// A filter on the "Entry Status" dimension.
    /// </summary>
    [FilterDimension(JournalEntryWorkflowConstants.JournalEntryStatusDimension)]
    EntryStatus,

    /// <summary>
    /// A filter on the "Author ID" user property Dimension.
    /// </summary>
    [FilterDimension(JournalEntryWorkflowConstants.JournalEntryAuthorDimension)]
    AuthorId,
    
    /// <summary>
    /// A filter on a single dimension member.
    /// </summary>
    DimensionMember,
    
    /// <summary>
    /// A filter on a single dimension subset.
    /// </summary>
    DimensionSubset,
    
    /// <summary>
    /// A filter on the unique combination of dimension names and subset expressions.
    /// </summary>
    MdxExpression,
        
    /// <summary>
    /// A filter on the "Grouping" dimension.
    /// </summary>    
    [FilterDimension(JournalEntryWorkflowConstants.JournalEntryGroupStringDimension)]
    Group,
    
    /// <summary>
    /// A filter on entry's last updated date and time.
    /// </summary>
    LastUpdated,

    /// <summary>
    /// A filter on the "Entry Description" dimension.
    /// </summary>
    [FilterDimension(JournalEntryWorkflowConstants.JournalEntryDescriptionDimension)]
    EntryDescription,
    
    /// <summary>
    /// A filter on the "Entry Line Comment" dimension.
    /// </summary>
    [FilterDimension(JournalEntryWorkflowConstants.JournalLineCommentDimension)]
    EntryLineComment,

    /// <summary>
    /// A filter on a list of entry numbers.
    /// </summary>
    EntryNumberList,
}
