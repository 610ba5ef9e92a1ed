/*
 * Base for journal entry filters. It holds a filter option, two string parameters and a target
 * object name. It also holds a filter type, which each subclass passes to the constructor.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public abstract partial class BaseJournalEntryFilter : IJournalEntryFilter, ICloneable
{
    protected BaseJournalEntryFilter(JournalEntryFilterType filterType)
    {
        FilterType = filterType;
    }

    public JournalEntryFilterOption FilterOption { get; set; }

    public string FilterParameter1 { get; set; }

    public string FilterParameter2 { get; set; }

    public string FilterOnObject { get; set; }

    public JournalEntryFilterType FilterType { get; set; }

    /// <summary>
    /// Shallow copy: string and enum fields are copied, so clones can be edited independently.
    /// </summary>
    public object Clone()
    {
        // MemberwiseClone copies every field of the runtime type, so cloning a subclass yields
        // that subclass with its FilterType intact.
        return MemberwiseClone();
    }
}
