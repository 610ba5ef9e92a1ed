/*
 * Models one level of the level tree in an export response. The node constructor first reads the
 * level's own attributes and then recurses: each direct level child element becomes a nested
 * AILevel, so the whole subtree is built from the top node down. Entries under
 * attributes/attribute become shared AIAttribute objects, which are exposed through
 * IHasAttributes.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using AIAttribute = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response.AIAttribute;
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;
public class AILevel : IHasAttributes
{
    /// <summary>
    /// The parameterless constructor leaves both lists null.
    /// </summary>
    public AILevel()
    {
    }

    public AILevel(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Name = node.Select("@name", "");
        Currency = node.Select("@currency", "");
        ShortName = node.Select("@shortName", "");
        IsElimination = node.Select("@isElimination", false);
        IsLinked = node.Select("@isLinked", false);
        HasChildren = node.Select("@hasChildren", false);
        IsImportable = node.Select("@isImportable", false);
        AvailableStart = node.Select("@availableStart", "");
        AvailableEnd = node.Select("@availableEnd", "");
        WorkflowStatus = node.Select("@workflowStatus", "");
        IsUncategorized = node.Select("@isUncategorized", false);
        // Only direct level children are selected here; deeper levels come from each child's own
        // constructor call, and a leaf ends up with an empty list.
        this.Levels = node.SelectNodes("level")?.OfType<XmlNode>().Select(x => new AILevel(x)).ToList() ?? new(0);
        this.Attributes = node.SelectNodes("attributes/attribute")?.OfType<XmlNode>().Select(x => new AIAttribute(x)).ToList() ?? new List<AIAttribute>();
    }

    public bool IsUncategorized { get; set; }
    public bool HasChildren { get; set; }
    public bool IsLinked { get; set; }
    public bool IsElimination { get; set; }
    public bool IsImportable { get; set; }
    public string AvailableStart { get; set; }
    public string AvailableEnd { get; set; }
    public string WorkflowStatus { get; set; }
    public string Currency { get; set; }
    public List<AILevel> Levels { get; set; }
    public List<AIAttribute> Attributes { get; set; }
    public string ShortName { get; set; }
    public string Name { get; set; }
    public int Id { get; set; }
}
