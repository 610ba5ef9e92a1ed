/*
 * One <level> filter entry: the level's name and whether its descendants are included, both
 * written as attributes.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request
{
    public class AILevel
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("includeDescendants")]
        public bool IncludeDescendants { get; set; }
    }
}
