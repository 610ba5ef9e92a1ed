/*
 * Journal entry filter whose constructor fixes the filter type to EntryLineComment and adds
 * nothing else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class EntryLineCommentFilter : BaseJournalEntryFilter
{
    public EntryLineCommentFilter() : base(JournalEntryFilterType.EntryLineComment)
    {
    }
}
