/*
 * Names the sheet to export by its numeric id, written as an id attribute.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Request;

public class AISheet
{
    [XmlAttribute("id")]
    public int Id { get; set; }
}
