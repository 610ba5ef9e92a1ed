/*
 * Target version of the configurable model import, given by a name and an isDefault flag.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Request
{
    public class AIVersion
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("isDefault")]
        public bool IsDefault { get; set; }
    }
}
