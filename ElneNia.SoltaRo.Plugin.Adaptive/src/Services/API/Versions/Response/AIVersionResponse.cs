/*
 * Reads the success and obsolete flags from a response node and builds version output from its
 * output child. Output stays null when that child is absent.
 */
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;

public class AIVersionResponse
{
    public AIVersionResponse()
    {
    }

    public AIVersionResponse(XmlNode node)
    {
        Success = node.Select("@success", false);
        Obsolete = node.Select("@obsolete", false);
        Output = AIVersionOutput.CreateInstance(node.SelectSingleNode("output"));
    }
    
    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AIVersionOutput Output { get; set; }
}
