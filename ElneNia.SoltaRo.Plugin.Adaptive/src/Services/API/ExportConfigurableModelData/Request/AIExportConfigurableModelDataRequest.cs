/*
 * Builds the XML body for the exportConfigurableModelData call under a <call> root. The call name
 * is passed to the AICall base, and child elements choose the version, the paging job, the modeled
 * sheet and the filters.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request
{
    [XmlRoot("call")]
    public class AIExportConfigurableModelDataRequest : AICall
    {
        public AIExportConfigurableModelDataRequest() : base("exportConfigurableModelData")
        {
        }
        [XmlElement("version")]
        public AIVersion Version { get; set; }

        [XmlElement("job")]
        public AIJob Job { get; set; }

        [XmlElement("modeled-sheet")]
        public AIModeledSheet ModeledSheet { get; set; }

        [XmlElement("filters")]
        public AIFilters Filters { get; set; }

    }
}
