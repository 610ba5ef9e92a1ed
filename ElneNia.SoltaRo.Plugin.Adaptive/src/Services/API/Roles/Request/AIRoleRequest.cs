/*
 * Builds the exportRoles call, which carries only the shared call attributes and credentials.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Roles.Request;

[XmlRoot("call")]
public class AIRoleRequest : AICall
{
    public AIRoleRequest() : base("exportRoles")
    {
    }
}
