/*
 * Journal entry filter whose constructor fixes the filter type to EntryStatus and adds nothing
 * else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class EntryStatusFilter : BaseJournalEntryFilter
{
    public EntryStatusFilter() : base(JournalEntryFilterType.EntryStatus)
    {
    }
}
