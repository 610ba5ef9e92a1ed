/*
 * Reads the reply to the export call. The success and obsolete flags come from root attributes and
 * are false when absent, and the output/data node becomes an AIData.
 */
using ElneNia.Utils.Static;
using System.Xml;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Response
{
    public class AIExportConfigurableModelDataResponse
    {
        public AIExportConfigurableModelDataResponse() { }
        public AIExportConfigurableModelDataResponse(XmlNode node)
        {
            Success = node.Select("@success", false);
            Obsolete = node.Select("@obsolete", false);
            // Data is null when there is no output/data node.
            Data = AIData.CreateInstance(node.SelectSingleNode("output/data"));
        }

        public bool Success { get; set; }
        public bool Obsolete { get; set; }
        public AIData Data { get; set; }
    }
}
