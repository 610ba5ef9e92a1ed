/*
 * Serializes the include element of the instance export request by hand, writing the nullable
 * AccessibleInstances as the accessibleInstances attribute through WriteAttribute.
 */
using ElneNia.Utils.Static;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Instances.Request;

public class AIInclude : IXmlSerializable
{
    public bool? AccessibleInstances { get; set; }

    public XmlSchema GetSchema() => null;

    public void ReadXml(XmlReader reader)
    {
    }

    public void WriteXml(XmlWriter writer)
    {
        writer.WriteAttribute("accessibleInstances", AccessibleInstances);
    }
}
