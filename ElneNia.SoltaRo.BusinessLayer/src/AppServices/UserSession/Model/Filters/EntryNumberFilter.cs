/*
 * Journal entry filter whose constructor fixes the filter type to EntryNumber and adds nothing
 * else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class EntryNumberFilter : BaseJournalEntryFilter
{
    public EntryNumberFilter() : base(JournalEntryFilterType.EntryNumber)
    {
    }
}
