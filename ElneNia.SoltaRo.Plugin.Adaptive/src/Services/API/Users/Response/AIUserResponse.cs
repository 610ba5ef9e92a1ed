/*
 * Reads the success and obsolete flags from a response node and builds user output from its output
 * child. Output stays null when that element is absent.
 */
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Response;

using System.Xml;

public class AIUserResponse
{
    public AIUserResponse()
    {
    }
    
    public AIUserResponse(XmlNode node)
    {
        Success = node.Select("@success", false);
        Obsolete = node.Select("@obsolete", false);
        Output = AIUserOutput.CreateUser(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }

    public AIUserOutput Output { get; set; }
}
