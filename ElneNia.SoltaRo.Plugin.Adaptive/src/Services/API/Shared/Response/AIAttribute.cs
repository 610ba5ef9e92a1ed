/*
 * Holds one attribute assignment read from an attribute element: its id, name, value id and value,
 * with -1 or an empty string as fallbacks. The XmlAttribute markers map the same names for
 * serialization.
 */
using ElneNia.Utils.Static;
using System.Xml;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
public class AIAttribute
{
    public AIAttribute()
    {
    }

    public AIAttribute(XmlNode node)
    {
        this.Id = node.Select("@attributeId", -1);
        this.Name = node.Select("@name", "");
        this.ValueId = node.Select("@valueId", -1);
        this.Value = node.Select("@value", "");
    }

    [XmlAttribute("attributeId")]
    public int Id { get; set; }
    [XmlAttribute("name")]
    public string Name { get; set; }
    [XmlAttribute("valueId")]
    public int ValueId { get; set; }
    [XmlAttribute("value")]
    public string Value { get; set; }
}
