/*
 * Journal entry filter whose constructor fixes the filter type to LastUpdated and adds nothing
 * else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class LastUpdatedFilter : BaseJournalEntryFilter
{
    public LastUpdatedFilter() : base(JournalEntryFilterType.LastUpdated)
    {
    }
}
