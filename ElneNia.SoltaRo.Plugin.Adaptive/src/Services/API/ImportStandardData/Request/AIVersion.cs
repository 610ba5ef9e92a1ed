/*
 * Target version of the standard import, written as a name attribute and an isDefault flag.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportStandardData.Request
{
    public class AIVersion
    {
        public AIVersion()
        {
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("isDefault")]
        public bool IsDefault { get; set; }
    }
}
