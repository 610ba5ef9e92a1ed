/*
 * Reads a level export response: the success and obsolete flags come from the root's attributes
 * with false as fallback, and Output stays null when there is no output element.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;
public class AILevelResponse
{
    public AILevelResponse()
    {
    }

    public AILevelResponse(XmlNode node)
    {
        this.Success = node.Select("@success", false);
        this.Obsolete = node.Select("@obsolete", false);
        this.Output = AILevelOutput.CreateInstance(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AILevelOutput Output { get; set; }
}
