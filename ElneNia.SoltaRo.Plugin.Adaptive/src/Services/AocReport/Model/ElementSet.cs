/*
 * Reads one element set from report XML: the adapter id (-1 if missing), the instance code (empty
 * if missing), and two lists of Element built in document order from the children of the elements
 * and disabledElements nodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public class ElementSet
    {
        public int AdapterId { get; protected set; }
        public string InstanceCode { get; protected set; }

        public List<Element> Elements { get; protected set; } = new List<Element>();

        public List<Element> DisabledElements { get; protected set; } = new List<Element>();

        public ElementSet(XmlNode node, IStratumMapService stratumMapService, System.DateTime reportDate)
        {
            AdapterId = node.Select("@adapterId", -1);
            InstanceCode = node.Select("instance/instance/@code", "");

            // Every child node is given the same stratum map service and report date, so all
            // elements of the set are built against one report date.
            foreach (var x in node.SelectNodes("elements/*").OfType<XmlNode>().ToList())
            {
                Elements.Add(new Element(x, stratumMapService, reportDate));
            }

            foreach (var x in node.SelectNodes("disabledElements/*").OfType<XmlNode>())
            {
                DisabledElements.Add(new Element(x, stratumMapService, reportDate));
            }
        }
    }
}
