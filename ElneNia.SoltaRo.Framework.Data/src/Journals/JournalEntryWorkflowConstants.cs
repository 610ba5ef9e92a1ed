namespace ElneNia.SoltaRo.Framework.Data.Journals
{
    /// <summary>
    /// Names of the journal workflow dimensions that the filter types refer to.
    /// </summary>
    public static class JournalEntryWorkflowConstants
    {
        public const string JournalEntryNumberDimension = "Entry Number";
        public const string JournalEntryStatusDimension = "Entry Status";
        public const string JournalEntryAuthorDimension = "Author ID";
        public const string JournalEntryGroupStringDimension = "Group";
        public const string JournalEntryDescriptionDimension = "Entry Description";
        public const string JournalLineCommentDimension = "Entry Line Comment";
    }
}
