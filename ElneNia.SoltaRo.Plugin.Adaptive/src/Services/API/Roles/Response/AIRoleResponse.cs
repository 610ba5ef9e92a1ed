/*
 * Reads a role export response: the success and obsolete flags use false as fallback, and the
 * output element is parsed through CreateRole, so Output is null when that element is absent.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Roles.Response;
public class AIRoleResponse
{
    public AIRoleResponse()
    {

    }

    public AIRoleResponse(XmlNode node)
    {
        this.Success = node.Select("@success", false);
        this.Obsolete = node.Select("@obsolete", false);
        this.Output = AIRoleOutput.CreateRole(node.SelectSingleNode("output"));
    }

    public bool Success { get; set; }
    public bool Obsolete { get; set; }
    public AIRoleOutput Output { get; set; }
}
