/*
 * Collects the top-level versions under versions/version of an output node. CreateInstance returns
 * null for a missing node, and nested versions are reached through each version's own Versions
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;

public class AIVersionOutput
{
    public AIVersionOutput()
    {
    }

    public static AIVersionOutput CreateInstance(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }
        return new AIVersionOutput(node);
    }
    
    private AIVersionOutput(XmlNode node)
    {
        // SeqNo is read from the versions element; it is -1 when that attribute is
        // absent.
        SeqNo = node.Select("versions/@seqNo",-1);
        // An empty list with capacity 0 replaces a null SelectNodes result.
        Versions = node.SelectNodes("versions/version")?.OfType<XmlNode>().Select(x=>new AIVersion(x)).ToList() ?? new List<AIVersion>(0);
    }
    public int SeqNo { get; set; }
    public List<AIVersion> Versions { get; set; }
}
