/*
 * Start and end of the exported time span. This class passes them through as strings and does not
 * check their format.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request
{
    public class AITimeSpan
    {
        [XmlAttribute("start")]
        public string Start { get; set; }

        [XmlAttribute("end")]
        public string End { get; set; }
    }
}
