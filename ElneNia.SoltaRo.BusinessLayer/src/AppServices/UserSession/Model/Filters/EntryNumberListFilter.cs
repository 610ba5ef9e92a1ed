/*
 * Journal entry filter of type EntryNumberList that can carry its entry numbers as JSON.
 */
using ElneNia.SoltaRo.Framework.Data.Journals;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public class EntryNumberListFilter : BaseJournalEntryFilter
{
    public EntryNumberListFilter()
        : base(JournalEntryFilterType.EntryNumberList)
    {
    }

    public EntryNumberListFilter(List<string> entryNumbers)
        : this()
    {
        // Stored as a JSON array string, e.g. ["A1","B2"] for two numbers, or [] for an empty
        // list.
        FilterParameter1 = JsonConvert.SerializeObject(entryNumbers);
    }
}
