/*
 * Journal entry filter whose constructor fixes the filter type to DimensionSubset and adds nothing
 * else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class DimensionSubsetFilter : BaseJournalEntryFilter
{
    public DimensionSubsetFilter() : base(JournalEntryFilterType.DimensionSubset)
    {
    }
}
