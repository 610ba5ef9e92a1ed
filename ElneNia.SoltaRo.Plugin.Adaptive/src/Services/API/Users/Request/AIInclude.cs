/*
 * Writes the include element's ownedLevels and hiddenVersions attributes from nullable flags for
 * an outgoing request.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Request;

public class AIInclude : IXmlSerializable
{
    public bool? OwnedLevels { get; set; }
    public bool? HiddenVersions { get; set; }
    
    public XmlSchema GetSchema() => null;

    /// <summary>
    /// Empty, so reading this element back leaves both flags null.
    /// </summary>
    public void ReadXml(XmlReader reader){}

    public void WriteXml(XmlWriter writer)
    {
        writer.WriteAttribute("ownedLevels", OwnedLevels);
        writer.WriteAttribute("hiddenVersions", HiddenVersions);
    }
}
