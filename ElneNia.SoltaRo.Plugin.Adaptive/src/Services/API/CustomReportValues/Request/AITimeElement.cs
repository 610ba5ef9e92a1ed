/*
 * Represents a time element of a report tier, identified by a complex type, an as-of value and a
 * stratum id, and written as an el element carrying those three attributes.
 */
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public class AITimeElement : AIBaseElement
{
    public string ComplexType { get; }
    public int AsOf { get; }
    public int StratumId { get; }
    /// <summary>
    /// Built in the order type, stratum, as-of, which differs from the constructor's parameter
    /// order: type X with as-of 5 and stratum 2 gives "X:2:5". Assigning this property throws.
    /// </summary>
    public override string Key { get => $"{ComplexType}:{StratumId}:{AsOf}"; protected set => throw new NotSupportedException(); }

    public AITimeElement(string complexType, int asOf, int stratumId)
    {
        ComplexType = complexType;
        AsOf = asOf;
        StratumId = stratumId;
    }

    public override AIBaseElement Clone()
    {
        return new AITimeElement(ComplexType, AsOf, StratumId);
    }

    public override void Serialize(XmlWriter writer)
    {
        writer.WriteStartElement("el");
        writer.WriteAttributeString("complex-type", ComplexType);
        writer.WriteAttributeString("as-of", AsOf.ToString());
        writer.WriteAttributeString("stratum-id", StratumId.ToString());
        writer.WriteEndElement();
    }
}
