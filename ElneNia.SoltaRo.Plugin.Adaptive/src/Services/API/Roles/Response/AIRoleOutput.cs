/*
 * Wraps the role list of a role export's output. CreateRole returns null for a missing node;
 * otherwise each roles/role element becomes an AIRole.
 */
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Roles.Response;
public class AIRoleOutput
{
    public List<AIRole> Roles;
    public AIRoleOutput()
    {
    }

    AIRoleOutput(XmlNode node)
    {
        this.Roles = node?.SelectNodes("roles/role")?.OfType<XmlNode>().Select(x => new AIRole(x)).ToList() ?? new List<AIRole>();
    }

    public static AIRoleOutput CreateRole(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }
        return new AIRoleOutput(node);
    }
}
