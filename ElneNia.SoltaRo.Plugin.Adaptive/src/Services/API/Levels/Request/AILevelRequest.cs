/*
 * Builds the exportLevels call, adding an include element with the optional export settings and a
 * sheet element that carries a sheet id.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Request;

[XmlRoot("call")]
public class AILevelRequest : AICall
{
    public AILevelRequest() : base("exportLevels")
    {
    }

    [XmlElement("include")]
    public AIInclude Include { get; set; }
    [XmlElement("sheet")]
    public AISheet Sheet { get; set; }
}
