/*
 * Response element for a node that carries a complex-type attribute; it holds that type text plus
 * the as-of and stratum ids, with -1 passed as their fallback.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AITimeElement : AIBaseElement
{
    public AITimeElement()
    {
    }

    public AITimeElement(XmlNode node)
    {
        ComplexType = node.Select("@complex-type", "");
        AsOf = node.Select("@as-of", -1);
        StratumId = node.Select("@stratum-id", -1);
    }

    public string ComplexType { get; set; }
    public int AsOf { get; set; }
    public int StratumId { get; set; }
}
