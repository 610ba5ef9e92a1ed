/*
 * Wraps the instance list from an instance export's output element. CreateInstance returns null
 * for a missing node; otherwise the private constructor turns each instances/instance child into
 * an AIInstance, with an empty list as fallback.
 */
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Instances.Response;
public class AIInstanceOutput
{
    public List<AIInstance> Instances;
    public AIInstanceOutput()
    {
    }

    public static AIInstanceOutput CreateInstance(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }
        return new AIInstanceOutput(node);
    }

    public int SeqNo { get; set; }

    AIInstanceOutput(XmlNode node)
    {
        this.Instances = node?.SelectNodes("instances/instance")?.OfType<XmlNode>().Select(x => new AIInstance(x)).ToList() ?? new List<AIInstance>();
    }
}
