/*
 * Names the target sheet of the configurable model import and says whether it is user assigned;
 * both are attributes.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Request
{
    public class AISheet
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("isUserAssigned")]
        public bool IsUserAssigned { get; set; }
    }
}
