/*
 * Base of the request classes. It is serialized as a call element whose method attribute is fixed
 * by each subclass constructor, next to callerName and a credentials child.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;

[XmlRoot("call")]
public class AICall
{
    public AICall(string method)
    {
        Method = method;
    }

    [XmlAttribute("callerName")]
    public string CallerName { get; set; }
    [XmlAttribute("method")]
    public string Method { get; set; }
    [XmlElement("credentials")]
    public AICredentials Credentials { get; set; }
}
