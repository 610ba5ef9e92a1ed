/*
 * Holds one data cell of a response row: its column id, which links it to an AICol by Id, its
 * decimal value and a blank flag.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AICell
{
    public AICell()
    {
    }

    public AICell(XmlNode node)
    {
        Blank = node.Select("@blank", false);
        Column = node.Select("@col", -1);
        Value = node.Select("@value", 0.0m);
    }

    public bool Blank { get; set; }
    public int Column { get; set; }
    public decimal Value { get; set; }
}
