/*
 * Cloneable journal entry filter with an option, a type, a target object name and up to two string
 * parameters.
 */
using System;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Filters;

public interface IJournalEntryFilter : ICloneable 
{
    JournalEntryFilterOption FilterOption { get; set; }
    string FilterParameter1 { get; set; }
    string FilterParameter2 { get; set; }
    string FilterOnObject { get; set; }
    JournalEntryFilterType FilterType { get; set; }
}
