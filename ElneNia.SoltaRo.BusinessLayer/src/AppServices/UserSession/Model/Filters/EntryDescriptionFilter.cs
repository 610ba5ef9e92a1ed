/*
 * Journal entry filter whose constructor fixes the filter type to EntryDescription and adds
 * nothing else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class EntryDescriptionFilter : BaseJournalEntryFilter
{
    public EntryDescriptionFilter() : base(JournalEntryFilterType.EntryDescription)
    {
    }
}
