/*
 * Names the target sheet of the cube import and says whether it is user assigned; both are
 * attributes.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportCubeData.Request
{
    public class AISheet
    {
        public AISheet()
        {
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("isUserAssigned")]
        public bool IsUserAssigned { get; set; }
    }
}
