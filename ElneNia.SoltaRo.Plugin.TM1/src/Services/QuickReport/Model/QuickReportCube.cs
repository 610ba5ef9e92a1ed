/*
 * Names a cube and its server; the cube name is read from the JSON key "cube".
 */
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportCube
{
    public string Server { get; set; }

    [JsonProperty("cube")]
    public string Name { get; set; }
}
