/*
 * Reads one group part from XML: its part id, empty if missing, and the first element under
 * elements, or null when there is none.
 */
using ElneNia.Utils.Static;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public class GroupPart
    {
        public string PartId { get; protected set; }
        public Element Element { get; protected set; }

        public GroupPart(XmlNode node)
        {
            PartId = node.Select("@partId", "");
            var ele = node.SelectSingleNode("elements/element");
            Element = ele != null ? new Element(ele) : null;
        }

    }
}
