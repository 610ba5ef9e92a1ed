/*
 * Wraps the levels element of a level export's output. CreateInstance returns null for a missing
 * node; otherwise the constructor reads seqNo, with -1 as fallback, and the top-level level
 * elements, each of which builds its own subtree.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;

public class AILevelOutput
{
    public List<AILevel> Levels;
    public AILevelOutput()
    {
    }

    public static AILevelOutput CreateInstance(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }
        return new AILevelOutput(node);
    }

    AILevelOutput(XmlNode node)
    {
        this.SeqNo = node.Select("levels/@seqNo", -1);

        this.Levels = node.SelectNodes("levels/level")?.OfType<XmlNode>().Select(x => new AILevel(x)).ToList() ?? new List<AILevel>(0);
    }

    public int SeqNo { get; set; }
}
