/*
 * Maps a dimensionValue element to an AIDimensionValue that carries its own attributes and,
 * recursively, its child dimension values, so a dimension's values form a tree that follows the
 * XML nesting.
 */
using IHasAttributes = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response.IHasAttributes;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;
public class AIDimensionValue : IHasAttributes
{
    public AIDimensionValue() { }

    public AIDimensionValue(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Name = node.Select("@name", "");
        Description = node.Select("@description", "");
        ShortName = node.Select("@shortName", "");
        IsUncategorized = node.Select("@isUncategorized", false);
        // Attributes come from attributes/attribute children, and child values come from direct
        // dimensionValue children. Either list is empty when its nodes are absent, so both can be
        // walked without null checks.
        Attributes = node.SelectNodes("attributes/attribute")?.OfType<XmlNode>().Select(x => new AIAttribute(x)).ToList() ?? new(0);
        DimensionValues = node.SelectNodes("dimensionValue")?.OfType<XmlNode>().Select(x => new AIDimensionValue(x)).ToList() ?? new(0);
    }

    public bool IsUncategorized { get; set; }
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string ShortName { get; set; }
    public List<AIAttribute> Attributes { get; set; }
    public List<AIDimensionValue> DimensionValues { get; set; }
}
