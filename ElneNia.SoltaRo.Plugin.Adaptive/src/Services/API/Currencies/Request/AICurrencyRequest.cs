/*
 * Defines the body of the exportActiveCurrencies call, which adds no settings beyond the call name
 * passed to AICall.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Request;

[XmlRoot("call")]
public class AICurrencyRequest : AICall
{
    public AICurrencyRequest() : base("exportActiveCurrencies") { }
}
