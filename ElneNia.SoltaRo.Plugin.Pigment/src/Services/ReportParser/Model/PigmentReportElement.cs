/*
 * Holds one element id listed under a report dimension.
 */
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.ReportParser.Model
{
    public class PigmentReportElement
    {
        public string Id { get; set; }
    }
}
