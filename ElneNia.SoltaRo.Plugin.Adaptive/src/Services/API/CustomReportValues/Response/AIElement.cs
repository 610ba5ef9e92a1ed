/*
 * Response element for a node that carries an id attribute; it stores that id and the rollup-mode
 * text, and AIBaseElement.CreateInstance picks this type.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AIElement : AIBaseElement
{
    public AIElement()
    {
    }

    public AIElement(XmlNode node)
    {
        Id = node.Select("@id", -1);
        RollupMode = node.Select("@rollup-mode", "");
    }

    public int Id { get; set; }
    public string RollupMode { get; set; }
}
