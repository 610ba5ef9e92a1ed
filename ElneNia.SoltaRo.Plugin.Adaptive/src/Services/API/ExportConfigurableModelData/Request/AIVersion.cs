/*
 * Names the version to export; the name is written as an attribute of <version>.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request
{
    public class AIVersion
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
    }
}
