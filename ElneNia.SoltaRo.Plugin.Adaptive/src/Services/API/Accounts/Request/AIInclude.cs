/*
 * Writes the include element's options by hand through IXmlSerializable, and each property maps to
 * a fixed attribute name. Reading does nothing, so this type only fills an outgoing request.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Request;

public class AIInclude : IXmlSerializable
{
    public string VersionName { get; set; }
    public int? VersionId { get; set; }
    public bool? IncludeAttributes { get; set; }
    public bool? IncludeFormulas { get; set; }
    public bool? InaccessibleValues { get; set; }

    public XmlSchema GetSchema()
    {
        return null;
    }

    /// <summary>
    /// The empty body reads nothing, so every property stays null after deserializing.
    /// </summary>
    public void ReadXml(XmlReader reader)
    {
    }

    public void WriteXml(XmlWriter writer)
    {
        XmlSerializeUtils.WriteAttribute(writer, "versionName", VersionName);
        // The attribute name ends in an upper-case ID, unlike the property name.
        XmlSerializeUtils.WriteAttribute(writer, "versionID", VersionId);
        XmlSerializeUtils.WriteAttribute(writer, "attributes", IncludeAttributes);
        XmlSerializeUtils.WriteAttribute(writer, "formulas", IncludeFormulas);
        XmlSerializeUtils.WriteAttribute(writer, "inaccessibleValues", InaccessibleValues);
    }
}
