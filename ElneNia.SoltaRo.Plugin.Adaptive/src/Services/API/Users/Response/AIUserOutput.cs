/*
 * Gathers every users/user node of an output node into a list of users. CreateUser returns null
 * instead of an object when no output node was found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Response;

public class AIUserOutput
{
    public AIUserOutput()
    {
    }

    private AIUserOutput(XmlNode node)
    {
        Users = node
            ?.SelectNodes("users/user")
            ?.OfType<XmlNode>().Select(x => new AIUser(x)).ToList() ?? new List<AIUser>();
    }

    public static AIUserOutput CreateUser(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }

        return new AIUserOutput(node);
    }

    public int SeqNo { get; set; }

    public List<AIUser> Users;
}
