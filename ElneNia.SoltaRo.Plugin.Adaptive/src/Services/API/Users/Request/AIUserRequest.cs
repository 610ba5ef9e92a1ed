/*
 * Passes exportUsers to the AICall base and adds an optional include child, serialized under a
 * call root element.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using RestSharp;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Request;

[XmlRoot("call")]
public class AIUserRequest : AICall
{
    public AIUserRequest() : base("exportUsers")
    {
    }

    [XmlElement("include")]
    public AIInclude Include { get; set; }
}
