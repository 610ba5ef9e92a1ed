/*
 * Reads the root node of an account export reply. The success and obsolete flags default to false,
 * and Output is null when there is no output child.
 */
using System.Xml;
using static ElneNia.Utils.Static.XmlExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;

public class AIAccountResponse
{
    public AIAccountResponse()
    {
    }

    public AIAccountResponse(XmlNode node)
    {
        Success = node.Select("@success", false);
        Obsolete = node.Select("@obsolete", false);
        Output = AIAccountOutput.CreateInstance(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AIAccountOutput Output { get; set; }
}
