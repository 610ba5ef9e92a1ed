/*
 * Maps a nested period XML node into a tree in which each period reads its attributes, builds its
 * child periods recursively with itself as parent, and collects its locales. Parent links let a
 * period climb to the root or to a given ancestor. Child lists let it descend to a last leaf or
 * gather descendants at one stratum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;

public class AIPeriod
{
    /// <summary>
    /// JsonIgnore stops Newtonsoft from following the child-to-parent link, which would form a
    /// reference loop with Periods.
    /// </summary>
    [JsonIgnore]
    public AIPeriod ParentPeriod { get; set; }

    /// <summary>
    /// Leaves Periods and Locales null, so the tree methods below need Periods assigned before use.
    /// </summary>
    public AIPeriod()
    {
    }

    public AIPeriod(XmlNode node, AIPeriod parentPeriod)
    {
        ParentPeriod = parentPeriod;
        Id = node.Select("@id", -1);
        Code = node.Select("@code", "");
        ShortName = node.Select("@shortName", "");
        Label = node.Select("@label", "");
        StratumId = node.Select("@stratumId", -1);
        Timeslot = node.Select("@timeslot", -1);
        EncodedTimePeriod = node.Select("@encodedTimePeriod", "");
        Start = node.Select("@start", DateTime.MinValue);
        End = node.Select("@end", DateTime.MinValue);
        LegacyReportTimeId = node.Select("@legacyReportTimeId", "");
        LegacySheetTimeId = node.Select("@legacySheetTimeId", "");
        // Passing this makes each child's ParentPeriod point here, and the recursion repeats that
        // for all deeper levels.
        Periods = node.SelectNodes("period")?.OfType<XmlNode>().Select(x=>new AIPeriod(x,this)).ToList() ?? new List<AIPeriod>(0);
        Locales = node.SelectNodes("locales/locale")?.OfType<XmlNode>().Select(x => new AILocaleValue(x)).ToList() ??
                  new List<AILocaleValue>(0);
    }

    public DateTime End { get; set; }
    public DateTime Start { get; set; }
    public string EncodedTimePeriod { get; set; }
    public int Timeslot { get; set; }
    public int StratumId { get; set; }
    public string ShortName { get; set; }
    public string Label { get; set; }
    public string Code { get; set; }
    public int Id { get; set; }
    public string LegacyReportTimeId { get; set; }
    public string LegacySheetTimeId { get; set; }

    public List<AIPeriod> Periods { get; set; }

    public List<AILocaleValue> Locales { get; set; }

    public AIPeriod GetRootPeriod()
    {
        // get root period
        AIPeriod rootPeriod = this;
        while (rootPeriod.ParentPeriod != null)
        {
            rootPeriod = rootPeriod.ParentPeriod;
        }

        return rootPeriod;
    }

    /// <summary>
    /// Follows the last child at each step until it reaches a period whose stratum Level equals
    /// periodInputLevel, or one with no children. With levels 1, 2 and 3 for year, quarter and
    /// month and periodInputLevel 3, a year steps to its last quarter, then to that quarter's last
    /// month.
    /// </summary>
    public AIPeriod GetLastLeafItem(IStratumMapService stratumMapService, int periodInputLevel)
    {
        var microPeriod = this;
        while (microPeriod.Periods.Count > 0 && microPeriod.GetStratum(stratumMapService).Level != periodInputLevel)
        {
            microPeriod = microPeriod.Periods.Last();
        }

        return microPeriod;
    }

    public AIStratum GetStratum(IStratumMapService stratumMapService)
    {
        return stratumMapService.GetStratumById(StratumId);
    }

    // Gets the first ancestor with 'ancestorStratumId'. Throws if no such ancestor exists
    public List<AIPeriod> CousinsFromCommonAncestorAtStratum(int ancestorStratumId)
    {
        // If this period itself has ancestorStratumId, it is the ancestor, and only its
        // descendants at the same stratum come back.
        AIPeriod commonAncestor = this; // comparison is against stratum of 'this'
        while (commonAncestor != null && commonAncestor.StratumId != ancestorStratumId)
        {
            commonAncestor = commonAncestor.ParentPeriod;
        }

        if (commonAncestor == null)
        {
            throw new Exception($"Unable to find ancestor stratum id {ancestorStratumId} for element {Id} at stratum {StratumId}");
        }

        return commonAncestor.GetPeriodsForStratum(StratumId);
    }

    public List<AIPeriod> GetPeriodsForStratum(int microStratumId)
    {
        // The search starts from the children, so this period is never in its own result.
        return Periods.Flatten(static x => x.Periods).Where(x => x.StratumId == microStratumId).ToList();
    }
}
