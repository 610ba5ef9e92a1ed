/*
 * Reads one report row: the coords that label it and its cells, which are matched to columns by
 * each cell's Column value rather than by position.
 */
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AIRow
{
    public AIRow()
    {
    }

    public AIRow(XmlNode node)
    {
        Coordinates = node.SelectNodes("coords/coord").OfType<XmlNode>().Select(x => new AICoord(x)).ToList();
        Cells = node.SelectNodes("cell").OfType<XmlNode>().Select(x => new AICell(x)).ToList();
    }

    public List<AICoord> Coordinates { get; set; }
    public List<AICell> Cells { get; set; }
}
