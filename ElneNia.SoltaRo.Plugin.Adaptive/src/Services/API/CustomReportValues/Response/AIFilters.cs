/*
 * Holds the coordinates from the filters node's coords/coord children. The factory returns null
 * when there is no filters node, which GetResponseVectors treats as no filter coordinates.
 */
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AIFilters
{
    public AIFilters()
    {
    }

    public static AIFilters? CreateInstance(XmlNode node)
    {
        if (node is null)
            return null;
        return new AIFilters(node);
    }

    public AIFilters(XmlNode node)
    {
        Coordinates = node.SelectNodes("coords/coord").OfType<XmlNode>().Select(x => new AICoord(x)).ToList();
    }

    public List<AICoord> Coordinates { get; set; }
}
