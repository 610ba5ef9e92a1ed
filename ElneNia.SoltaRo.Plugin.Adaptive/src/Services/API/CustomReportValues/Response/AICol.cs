/*
 * Reads one report column: its id, which row cells refer to through their Column value, and the
 * coord nodes that label it, one per header row.
 */
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AICol
{
    public AICol()
    {
    }

    public AICol(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Coordinates = node.SelectNodes("coords/coord").OfType<XmlNode>().Select(x => new AICoord(x)).ToList();
    }

    public int Id { get; set; }
    public List<AICoord> Coordinates { get; set; }
}
