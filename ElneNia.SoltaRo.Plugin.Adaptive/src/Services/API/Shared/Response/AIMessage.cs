/*
 * Holds one response message: type and key come from attributes and the text from the node's inner
 * text. ParseRow extracts a row number from that text.
 */
using ElneNia.Utils.Static;
using System.Xml;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
public class AIMessage
{
    public AIMessage()
    {
    }

    public AIMessage(XmlNode node)
    {
        Type = node.Select("@type", "");
        Key = node.Select("@key", "");
        Message = node.InnerText;
    }

    [XmlAttribute("type")]
    public string Type { get; set; }
    [XmlAttribute("key")]
    public string Key { get; set; }
    public string Message { get; set; }

    public int ParseRow()
    {
        int rowIdx = Message.IndexOf("row");

        if (rowIdx >= 0)
        {
            // Skips the three letters plus one separator. For "bad value in row 12 at col 3" the
            // start lands on 1, the next space ends the number, and 12 is returned.
            rowIdx += 4;
            if (rowIdx > Message.Length)
            {
                return -1;
            }

            int endIdx = Message.IndexOf(" ", rowIdx);
            if (endIdx < 0)
            {
                endIdx = Message.Length;
            }

            if (int.TryParse(Message.Substring(rowIdx, endIdx - rowIdx), out int parsedRow))
            {
                return parsedRow;
            }
        }

        return -1;
    }
}
