/*
 * Maps a version XML node into a tree in which each version reads its attributes and builds its
 * child version nodes recursively into Versions. The four type checks compare Type against fixed
 * uppercase strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;

public class AIVersion
{
    /// <summary>
    /// Holds the direct child versions, each with its own children; the parameterless constructor
    /// leaves this null.
    /// </summary>
    public List<AIVersion> Versions;

    public AIVersion()
    {
    }

    public AIVersion(XmlNode node)
    {
        Id = node.Select("@id",-1);
        Name = node.Select("@name","");
        ShortName = node.Select("@shortName", "");
        Type = node.Select("@type","");
        Description = node.Select("@description","");
        // Boundary and scroll attributes are stored as text, so callers parse them if needed.
        StartVer = node.Select("@startVer","");
        EndVer = node.Select("@endVer","");
        CompletedValuesThru = node.Select("@completedValuesThru","");
        StartScroll = node.Select("@startScroll","");
        LeftScroll = node.Select("@leftScroll","");
        StartPlan = node.Select("@startPlan","");
        EndPlan = node.Select("@endPlan","");
        LockLeading = node.Select("@lockLeading","");
        // Flags are paired with false.
        IsVirtual = node.Select("@isVirtual",false);
        IsDefaultVersion = node.Select("@isDefaultVersion",false);
        IsLocked = node.Select("@isLocked",false);
        HasAuditTrail = node.Select("@hasAuditTrail", false);
        IsImportable = node.Select("@isImportable",false);
        EnabledForWorkflow = node.Select("@enabledForWorkflow",false);
        // Only direct version children are read here; deeper levels come from each child's own
        // constructor call.
        Versions = node.SelectNodes("version")?.OfType<XmlNode>().Select(x=>new AIVersion(x)).ToList() ?? new List<AIVersion>();
    }
    
    public bool IsImportable { get; set; }
    public bool HasAuditTrail { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// These are case-sensitive exact matches, so a Type outside the four values, or in a different
    /// case, makes all four false.
    /// </summary>
    public bool IsPlan => Type == "PLANNING";
    public bool IsActual => Type == "ACTUALS";
    public bool IsJournalEntry => Type == "JOURNAL_ENTRY";
    public bool IsVersionFolder => Type == "VERSION_FOLDER";
    public bool IsDefaultVersion { get; set; }
    public bool IsVirtual { get; set; }
    public bool EnabledForWorkflow { get; set; }
    public string LockLeading { get; set; }
    public string StartScroll { get; set; }
    public string LeftScroll { get; set; }
    public string CompletedValuesThru { get; set; }
    public string StartVer { get; set; }
    public string EndVer { get; set; }
    public string StartPlan { get; set; }
    public string EndPlan { get; set; }
    public string Type { get; set; }
    public string ShortName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Id { get; set; }
}
