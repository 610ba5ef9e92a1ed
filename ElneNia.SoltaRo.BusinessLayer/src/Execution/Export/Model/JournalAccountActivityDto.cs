/*
 * Data shapes for an account-activity export: header dimension selections, groups of lines keyed
 * by their line-dimension selections, and per-line amounts with the entry number and update time
 * they came from.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Export.Model;

public class JournalAccountActivityDto
{
    public Dictionary<string, string> HeaderElementSelections { get; set; } = new Dictionary<string, string>();
    public List<JournalAccountActivityLineGroupDto> LineItemGroups { get; set; } = new List<JournalAccountActivityLineGroupDto>();

    /// <summary>
    /// NumericFormat defaults to the .NET N2 pattern, two decimals with group separators;
    /// JournalPrecision has no initializer and starts at 0.
    /// </summary>
    public string NumericFormat { get; set; } = "N2";
    
    public int JournalPrecision { get; set; }
}

public class JournalAccountActivityLineGroupDto
{
    public Dictionary<string, string> LineDimensionSelections { get; set; } = new Dictionary<string, string>();
    public List<JournalAccountActivityLineDto> Lines { get; set; } = new List<JournalAccountActivityLineDto>();
}

public class JournalAccountActivityLineDto
{
    public DateTime LastUpdated { get; set; }
    public string EntryNumber { get; set; }
    public double NetAdjustment { get; set; }
    public double PreAdjustedAmount { get; set; }
    public double DrAmount { get; set; }
    public double CrAmount { get; set; }
    public double PostAdjustedAmount { get; set; }

    /// <summary>
    /// Each line carries its own format, also N2 unless set.
    /// </summary>
    public string NumericFormat { get; set; } = "N2";
}
