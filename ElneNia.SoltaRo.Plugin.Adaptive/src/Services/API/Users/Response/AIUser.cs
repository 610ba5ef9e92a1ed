/*
 * Maps a user XML node's attributes into properties and reads its optional subscriptions child.
 * Owned levels and hidden versions stay as raw attribute text.
 */
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Response;

public class AIUser
{
    public AIUser()
    {
    }

    public AIUser(XmlNode node)
    {
        // Numeric ids are paired with -1, and text attributes with an empty string.
        Id = node.Select("@id", -1);
        Guid = node.Select("@guid", "");
        Login = node.Select("@login", "");
        Email = node.Select("@email", "");
        Name = node.Select("@name", "");
        RoleId = node.Select("@roleId", -1);
        OwnedLevels = node.Select("@ownedLevels", "");
        HiddenVersions = node.Select("@hiddenVersions", "");
        TimeZone = node.Select("@timeZone", "");
        // Without a subscriptions child, Subscriptions stays null rather than holding an object of
        // zeros.
        Subscriptions = CreateSubscriptions(node?.SelectSingleNode("subscriptions"));
    }

    public int Id { get; set; }

    public string Guid { get; set; }

    public string Login { get; set; }

    public string Email { get; set; }

    public string Name { get; set; }

    public int RoleId { get; set; }

    public string OwnedLevels { get; set; }

    public string  HiddenVersions { get; set; }

    public string TimeZone { get; set; }

    public AISubscriptions Subscriptions { get; set; }

    /// <summary>
    /// Keeps the null check out of the constructor, so AISubscriptions is only built from a node
    /// that exists.
    /// </summary>
    private static AISubscriptions CreateSubscriptions(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }
        return new AISubscriptions(node);
    }
}
