/*
 * Builds the exportTime call, adding an options element and a version element with option, name
 * and id attributes.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Request;

[XmlRoot("call")]
public class AITimeRequest : AICall
{
    public AITimeRequest() : base("exportTime")
    {
    }

    [XmlElement("options")]
    public AIOptions Options { get; set; }

    [XmlElement("version")]
    public AIVersion Version { get; set; }
}
