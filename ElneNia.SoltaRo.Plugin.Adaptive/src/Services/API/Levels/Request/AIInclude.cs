/*
 * Writes the include element of the level export request by hand, emitting each of the six
 * optional settings as an attribute through WriteAttribute.
 */
using ElneNia.Utils.Static;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Request;
public class AIInclude : IXmlSerializable
{
    public string VersionName { get; set; }
    public int? VersionId { get; set; }
    public bool? IncludeAttributes { get; set; }
    public bool? IncludeUncategorized { get; set; }
    public bool? InaccessibleValues { get; set; }
    public bool? InaccessibleLevels { get; set; }

    public XmlSchema GetSchema() => null;

    public void ReadXml(XmlReader reader)
    {
    }

    public void WriteXml(XmlWriter writer)
    {
        writer.WriteAttribute("versionName", VersionName);
        // VersionId is an int? and the four flags are bool?, types that XmlSerializer will not map
        // to XML attributes, so this class writes them itself; note that IncludeAttributes goes
        // out as attributes.
        writer.WriteAttribute("versionID", VersionId);
        writer.WriteAttribute("attributes", IncludeAttributes);
        writer.WriteAttribute("uncategorized", IncludeUncategorized);
        writer.WriteAttribute("inaccessibleValues", InaccessibleValues);
        writer.WriteAttribute("inaccessibleLevels", InaccessibleLevels);
    }
}
