/*
 * Builds the XML body for the exportAttributes call. AIAttributesRequest serializes as a call
 * element, and its include child writes its settings as attributes through its own WriteXml rather
 * than through property markers.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using ElneNia.Utils.Static;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Request;

[XmlRoot("call")]
public class AIAttributesRequest : AICall
{
    public AIAttributesRequest() : base("exportAttributes") { }

    [XmlElement("include")]
    public AIInclude Include { get; set; }
}

public class AIInclude : IXmlSerializable
{
    public string AttributeIDs { get; set; }
    public bool? IncludeUncategorized { get; set; }
    public bool? InaccessibleValues { get; set; }

    public XmlSchema GetSchema()
    {
        return null; // Not required unless schema validation is needed
    }

    public void ReadXml(XmlReader reader)
    {
    }

    /// <summary>
    /// XmlSerializer hands the include element to this method, so these three names define the
    /// attributes it carries; the nullable values go to the WriteAttribute helper as they are.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
        writer.WriteAttribute("attributeIDs", AttributeIDs);
        writer.WriteAttribute("uncategorized", IncludeUncategorized);
        writer.WriteAttribute("inaccessibleValues", InaccessibleValues);
    }
}
