/*
 * Wraps the locale list of a locale export's output. CreateLocale returns null for a missing node;
 * otherwise each locales/locale element becomes an AILocale.
 */
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Locales.Response;
public class AILocaleOutput
{
    public List<AILocale> Locales;
    public AILocaleOutput()
    {
    }

    AILocaleOutput(XmlNode node)
    {
        this.Locales = node?.SelectNodes("locales/locale")?.OfType<XmlNode>().Select(x => new AILocale(x)).ToList() ?? new List<AILocale>();
    }

    public static AILocaleOutput CreateLocale(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }
        return new AILocaleOutput(node);
    }
}
