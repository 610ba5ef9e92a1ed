/*
 * Reads the exportSheets reply: success and obsolete flags from root attributes, false when
 * absent, plus the output node.
 */
using System.Xml;
using ElneNia.Utils.Static;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportSheets.Response
{
    public class AIExportSheetsResponse
    {
        public AIExportSheetsResponse() { }
        public AIExportSheetsResponse(XmlNode node)
        {
            Success = node.Select("@success", false);
            Obsolete = node.Select("@obsolete", false);
            // Output is null when the reply has no output element.
            Output = AIExportSheetsOutput.CreateInstance(node.SelectSingleNode("output"));
        }

        public bool Success { get; set; }
        public bool Obsolete { get; set; }
        public AIExportSheetsOutput Output { get; set; }
    }
}
