/*
 * Holds a label and a short name for one locale, read from the locale, label and shortName
 * attributes with empty strings as fallback; the same names are mapped for serialization.
 */
using ElneNia.Utils.Static;
using System.Xml;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
public class AILocaleValue
{
    public AILocaleValue()
    {
    }

    public AILocaleValue(XmlNode node)
    {
        this.Locale = node.Select("@locale", "");
        this.Label = node.Select("@label", "");
        this.ShortName = node.Select("@shortName", "");
    }

    [XmlAttribute("locale")]
    public string Locale { get; set; }
    [XmlAttribute("label")]
    public string Label { get; set; }
    [XmlAttribute("shortName")]
    public string ShortName { get; set; }
}
