/*
 * Holds a data source's host, read from the JSON key "server", and its cube, read through a custom
 * converter.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportDataSource
{
    [JsonProperty("server")]
    public string Host { get; set; }

    [JsonConverter(typeof(QuickReportCubeDefinitionConverter))]
    public QuickReportCube Cube { get; set; }
}
