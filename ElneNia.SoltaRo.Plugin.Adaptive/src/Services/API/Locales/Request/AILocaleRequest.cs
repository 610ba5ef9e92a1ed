/*
 * Builds the exportLocales call, which carries only the shared call attributes and credentials.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Locales.Request;

[XmlRoot("call")]
public class AILocaleRequest : AICall
{
    public AILocaleRequest() : base("exportLocales")
    {
    }
}
