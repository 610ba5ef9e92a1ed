/*
 * Writes a single rootActuals attribute from a nullable flag onto the include element of an
 * outgoing request; ReadXml reads nothing.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Request;

public class AIInclude : IXmlSerializable
{
    public bool? RootActuals { get; set; }
    public XmlSchema GetSchema() => null;

    public void ReadXml(XmlReader reader){}

    public void WriteXml(XmlWriter writer)
    {
        writer.WriteAttribute("rootActuals", RootActuals);
    }
}
