/*
 * Journal entry filter whose constructor fixes the filter type to AuthorId and adds nothing else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class AuthorIdFilter : BaseJournalEntryFilter
{
    public AuthorIdFilter() : base(JournalEntryFilterType.AuthorId)
    {
    }
}
