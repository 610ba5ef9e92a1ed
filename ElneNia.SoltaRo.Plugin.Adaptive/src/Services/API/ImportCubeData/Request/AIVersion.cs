/*
 * Target version of the cube import. The version's name and an isDefault flag are written as
 * attributes.
 */
using System.Xml.Serialization;

#pragma warning disable 1591

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportCubeData.Request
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
