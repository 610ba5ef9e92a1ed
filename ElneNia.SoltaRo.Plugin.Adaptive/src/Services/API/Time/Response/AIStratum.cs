/*
 * Maps a stratum XML node and its nested stratum chain into linked objects, each inner stratum one
 * level deeper than the stratum holding it. Code drives the year, quarter and month checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;

public class AIStratum
{
    public AIStratum()
    {
    }

    private AIStratum(XmlNode node, int level)
    {
        Code = node.Select("@code", "");
        Label = node.Select("@label", "");
        ShortName = node.Select("@shortName", "");
        Id = node.Select("@id", -1);
        InUse = node.Select("@inUse", false);
        IsDefault = node.Select("@isDefault", false);
        Level = level;
        // Only the first stratum child is followed, so the result is a chain rather than a tree.
        Stratum = CreateInstance(node.SelectSingleNode("stratum"), Level);
        Locales = node.SelectNodes("locales/locale")?.OfType<XmlNode>().Select(x=>new AILocaleValue(x)).ToList() ?? new List<AILocaleValue>(0);
    }

    public string Code { get; set; }

    public string Label { get; set; }

    public string ShortName { get; set; }

    public int Id { get; set; }

    public bool InUse { get; set; }

    public bool IsDefault { get; set; }
    
    public AIStratum Stratum { get; set; }
    
    public List<AILocaleValue> Locales { get; set; }
    
    /// <summary>
    /// This is an exact, case-sensitive match, so a Code of "Year" gives false.
    /// </summary>
    public bool IsYear => Code == "year";
    
    public bool IsQuarter => Code == "qtr";
    
    public bool IsMonth => Code == "month";
    
    public int Level { get; set; }

    /// <summary>
    /// Returns null for a missing node; otherwise it adds one to level, so CreateInstance(root, 0)
    /// yields Level 1 and its inner stratum Level 2.
    /// </summary>
    public static AIStratum CreateInstance(XmlNode node, int level)
    {
        if (node == null)
        {
            return null;
        }
        return new AIStratum(node, level + 1);
    }
}
