/*
 * Journal entry filter whose constructor fixes the filter type to DimensionMember and adds nothing
 * else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class DimensionMemberFilter : BaseJournalEntryFilter
{
    public DimensionMemberFilter() : base(JournalEntryFilterType.DimensionMember)
    {
    }
}
