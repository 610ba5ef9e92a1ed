/*
 * Builds the exportInstances call: the base constructor fixes the method name, and an optional
 * include element carries the accessibleInstances setting.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Instances.Request;

[XmlRoot("call")]
public class AIInstanceRequest : AICall
{
    public AIInstanceRequest() : base("exportInstances")
    {
    }

    [XmlElement("include")]
    public AIInclude Include { get; set; }
}
