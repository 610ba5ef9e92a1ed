/*
 * Holds one member per axis hierarchy. The tuple is valid when every member is valid, which an
 * empty tuple also counts as.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportTuple
{
    public List<QuickReportTupleMember> Members { get; set; } = new();

    public bool IsValid => Members.TrueForAll(m => m.IsValid);
}
