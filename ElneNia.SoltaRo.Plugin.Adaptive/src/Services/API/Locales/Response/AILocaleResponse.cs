/*
 * Reads a locale export response: the success and obsolete flags use false as fallback, and the
 * output element is parsed through CreateLocale, so Output is null when that element is missing.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Locales.Response;
public class AILocaleResponse
{
    public AILocaleResponse()
    {

    }

    public AILocaleResponse(XmlNode node)
    {
        this.Success = node.Select("@success", false);
        this.Obsolete = node.Select("@obsolete", false);
        this.Output = AILocaleOutput.CreateLocale(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AILocaleOutput Output { get; set; }
}
