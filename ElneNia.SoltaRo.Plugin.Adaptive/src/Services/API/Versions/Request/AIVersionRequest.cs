/*
 * Passes exportVersions to the AICall base and adds an optional include child, serialized under a
 * call root element.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using RestSharp;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Request;

[XmlRoot("call")]
public class AIVersionRequest : AICall
{
    public AIVersionRequest() : base("exportVersions")
    {
    }

    [XmlElement("include")]
    public AIInclude Include { get; set; }
}
