/*
 * Request body for the exportSheets call under a <call> root. It declares no members of its own
 * and only passes the call name to the AICall base.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportSheets.Request
{
    [XmlRoot("call")]
    public class AIExportSheetsRequest : AICall
    {
        public AIExportSheetsRequest() : base("exportSheets")
        {
        }
    }
}
