/*
 * Reads a time export response: the success and obsolete flags use false as fallback, each
 * messages/message element becomes an AIMessage (an empty list when there are none), and Output is
 * null when the output element is missing.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
public class AITimeResponse
{
    public AITimeResponse()
    {
    }

    public AITimeResponse(XmlNode node)
    {
        this.Success = node.Select("@success", false);
        this.Obsolete = node.Select("@obsolete", false);
        // Messages are read whether or not an output element is present.
        this.Messages = (node.SelectNodes("messages/message")?.OfType<XmlNode>().Select(x => new AIMessage(x)).ToList() ?? new(0));
        this.Output = AITimeOutput.CreateInstance(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AITimeOutput Output { get; set; }
    public List<AIMessage> Messages { get; set; }
}
