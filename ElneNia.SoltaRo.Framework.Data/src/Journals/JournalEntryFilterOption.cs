using System.ComponentModel;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Attributes;

namespace ElneNia.SoltaRo.Framework.Data.Journals;

/// <summary>
/// This options type represents filter comparison options for journal entries.
/// </summary>
public enum JournalEntryFilterOption
{
    /// <summary>
    /// The provided filter string is exactly returned.
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.NotEqual)]
    Equal,
    
    /// <summary>
    /// Entries which contain the provided filter string are returned.
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.DoesNotContain)]
    Contains,
    
    /// <summary>
    /// Entries which begin with the provided filter string are returned.
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.DoesNotBeginWith)]
    BeginsWith,
    
    /// <summary>
    /// Entries which end with the provided filter string are returned.
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.DoesNotEndWith)]
    EndsWith,
    
    /// <summary>
    /// Entries which are between the provided filter strings are returned, based
    /// on a lexicographical comparison.
    /// </summary>
    [FilterBaseType(typeof(string))]
    Between,
    
    /// <summary>
    /// Entries which are numerically greater than the provided filter decimal are returned.
    /// </summary>
    [FilterBaseType(typeof(double))]
    [PairedOption(JournalEntryFilterOption.LessThanOrEqualTo)]
    GreaterThan,
    
    /// <summary>
    /// Entries which are numerically less than the provided filter decimal are returned.
    /// </summary>
    [FilterBaseType(typeof(double))]
    [PairedOption(JournalEntryFilterOption.GreaterThanOrEqualTo)]
    LessThan,

    /// <summary>
    /// Entries which are numerically greater than or equal to the provided filter decimal are returned.
    /// </summary>
    [FilterBaseType(typeof(double))]
    [PairedOption(JournalEntryFilterOption.LessThan)]
    GreaterThanOrEqualTo,    
    
    /// <summary>
    /// Entries which are numerically less than or equal to the provided filter decimal are returned.
    /// </summary>
    [FilterBaseType(typeof(double))]
    [PairedOption(JournalEntryFilterOption.GreaterThan)]
    LessThanOrEqualTo,
    
    /// <summary>
    /// The provided filter string is exactly returned for the non-equality case.
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.Equal)]
    [Browsable(false)]
    NotEqual,
    
    /// <summary>
    /// Entries which contain the provided filter string are returned for the negated case.
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.Contains)]
    [Browsable(false)]
    DoesNotContain,
    
    /// <summary>
    /// Entries which begin with the provided filter string are returned for the negated case..
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.BeginsWith)]
    [Browsable(false)]
    DoesNotBeginWith,
    
    /// <summary>
    /// Entries which end with the provided filter string are returned for the negated case.
    /// </summary>
    [FilterBaseType(typeof(string))]
    [PairedOption(JournalEntryFilterOption.EndsWith)]
    [Browsable(false)]
    DoesNotEndWith
}
