/*
 * Holds a settings version and a list of query layouts, which starts empty.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;

public class QuickReportWorkbookSettings
{
    public string SettingsVersion { get; set; }
    public List<QuickReportQueryLayout> QueryLayouts { get; set; } = new();
}
