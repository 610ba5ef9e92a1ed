/*
 * Journal entry filter whose constructor fixes the filter type to MdxExpression and adds nothing
 * else.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class MdxExpressionFilter : BaseJournalEntryFilter
{
    public MdxExpressionFilter() : base(JournalEntryFilterType.MdxExpression)
    {
    }
}
