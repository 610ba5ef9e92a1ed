/*
 * Journal entry filter whose constructor fixes the filter type to Group and adds nothing else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class GroupFilter : BaseJournalEntryFilter
{
    public GroupFilter() : base(JournalEntryFilterType.Group)
    {
    }
}
