/*
 * Supplies the id attribute of the sheet element in a level export request.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Request;
public class AISheet
{
    [XmlAttribute("id")]
    public int Id { get; set; }
}
