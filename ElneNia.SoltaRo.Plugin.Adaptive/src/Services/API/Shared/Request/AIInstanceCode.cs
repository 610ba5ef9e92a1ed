/*
 * Holds a single instanceCode attribute for serialization into a request.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;

public class AIInstanceCode
{
    [XmlAttribute("instanceCode")]
    public string InstanceCode { get; set; }
}
