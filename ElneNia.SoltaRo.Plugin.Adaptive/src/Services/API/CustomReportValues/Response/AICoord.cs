/*
 * Reads one coord node of a response axis and turns it into a request-side Coordinate. The
 * constructor keeps the node's type, entity id and el children as response elements.
 * CreateCoordinate then converts each of them through the request element factory and wraps the
 * result.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AICoord
{
    public AICoord(XmlNode node)
    {
        Rollup = node.Select("@rollup", false);
        Type = EntityTypeFns.EntityTypeStringToType(node.Select("@type", ""));
        EntityId = node.Select("@entity-id", -1);
        Elements = node.SelectNodes("el").OfType<XmlNode>()
            .Select(x => AIBaseElement.CreateInstance(x)!)
            .ToList();
    }

    public bool Rollup { get; set; }
    public int EntityId { get; set; }
    public EntityType Type { get; set; }

    public List<AIBaseElement> Elements { get; } = [];

    public Coordinate CreateCoordinate()
    {
        var elements = Elements
            .Select(Request.AIBaseElement.CreateInstance)
            .ToList();
        // Two or more elements, or none, take the rollup branch; for example, three el nodes
        // become one AIRollupElement holding three converted elements.
        if (elements.Count == 1) // top level elements with no parents give 1 element
        {
            return new Coordinate(Type, EntityId, elements.First());
        }
        else // otherwise the elements form a roll up element
        {
            var rollup = new AIRollupElement(elements);
            return new Coordinate(Type, EntityId, rollup);
        }
    }
}
