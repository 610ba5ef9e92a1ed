/*
 * Builds the XML request for the exportDimensions call. AIDimensionRequest serializes as a call
 * element whose include child carries version, dimension and filter options as attributes. Because
 * the include element writes itself through WriteXml, the XmlAttribute markers on its properties
 * do not decide the output; the names in WriteXml do.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using ElneNia.Utils.Static;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Request;

[XmlRoot("call")]
public class AIDimensionRequest : AICall
{
    public AIDimensionRequest() : base("exportDimensions") { }

    [XmlElement("include")]
    public AIInclude Include { get; set; }
}

public class AIInclude : IXmlSerializable
{
    [XmlAttribute("versionName")]
    public string VersionName { get; set; }
    [XmlAttribute("dimensionIDs")]
    public string DimensionIDs { get; set; }
    [XmlAttribute("versionID")]
    public int? VersionId { get; set; }
    [XmlAttribute("attributes")]
    public bool? IncludeAttributes { get; set; }
    [XmlAttribute("uncategorized")]
    public bool? IncludeUncategorized { get; set; }
    [XmlAttribute("inaccessibleValues")]
    public bool? InaccessibleValues { get; set; }

    public XmlSchema GetSchema()
    {
        return null; // Not required unless schema validation is needed
    }

    public void ReadXml(XmlReader reader)
    {
    }

    /// <summary>
    /// Writes versionID before dimensionIDs, an order that differs from the property declarations.
    /// The nullable values go to the WriteAttribute helper as they are, so any change to an
    /// attribute name must be made here.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
        writer.WriteAttribute("versionName", VersionName);
        writer.WriteAttribute("versionID", VersionId);
        writer.WriteAttribute("dimensionIDs", DimensionIDs);
        writer.WriteAttribute("attributes", IncludeAttributes);
        writer.WriteAttribute("uncategorized", IncludeUncategorized);
        writer.WriteAttribute("inaccessibleValues", InaccessibleValues);
    }
}
