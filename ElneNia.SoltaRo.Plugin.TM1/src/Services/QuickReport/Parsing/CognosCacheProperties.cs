/*
 * Plain settable string properties for a settings version, a query layout XML text and query
 * annotations JSON, with no parsing or checks of their own.
 */
using Aspose.Cells;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;

public class CognosCacheProperties
{

    public string PAfESettingsVersion { get; set; }
    
    public string QuickReportsQueryLayoutXml { get; set; }
    
    public string QuickReportsQueryAnnotationsJson { get; set; }
}
