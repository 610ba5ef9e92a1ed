/*
 * Supplies the version element of a time export request; option, name and id are all written as
 * string attributes.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Request;
public class AIVersion
{
    [XmlAttribute("option")]
    public string Option { get; set; }

    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("id")]
    public string Id { get; set; }
}
