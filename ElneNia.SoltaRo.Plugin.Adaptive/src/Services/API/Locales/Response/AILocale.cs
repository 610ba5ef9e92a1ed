/*
 * Holds one locale from a locale export, read from its code, name and isDefault attributes;
 * IsDefault is kept as an int, with 0 as fallback.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Locales.Response;
public class AILocale
{
    public AILocale()
    {
    }

    public AILocale(XmlNode node)
    {
        Code = node.Select("@code", "");
        Name = node.Select("@name", "");
        IsDefault = node.Select("@isDefault", 0);
    }

    public string Code { get; set; }
    public string Name { get; set; }
    public int IsDefault { get; set; }
}
