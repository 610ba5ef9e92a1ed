/*
 * Holds one role from a role export: its id, with -1 as fallback, its name, and its permissions
 * kept as a single unparsed string.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Roles.Response;
public class AIRole
{
    public AIRole()
    {

    }

    public AIRole(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Name = node.Select("@name", "");
        Permissions = node.Select("@permissions", "");
    }

    public int Id { get; set; }
    public string Name { get; set; }
    public string Permissions { get; set; }
}
