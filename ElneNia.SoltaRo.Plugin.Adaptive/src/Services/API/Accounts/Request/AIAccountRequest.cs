/*
 * Describes the XML body of an account export request under a "call" root, with optional include
 * and sheet elements; the constructor passes exportAccounts to the AICall base.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Request;

[XmlRoot("call")]
public class AIAccountRequest : AICall
{
    public AIAccountRequest() : base("exportAccounts")
    {
    }

    [XmlElement("include")]
    public AIInclude Include { get; set; }

    [XmlElement("sheet")]
    public AISheet Sheet { get; set; }
}
