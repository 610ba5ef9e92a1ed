/*
 * Holds a hierarchy's unique name and an optional alias. The one-argument constructor stores the
 * slicer definition string as the unique name and leaves Alias null.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;

public class QuickReportHierarchy
{
    public QuickReportHierarchy(string slicerDefinition )
    {
        HierarchyUniqueName = slicerDefinition;
    }

    public QuickReportHierarchy(string hierarchy, string alias)
    {
        HierarchyUniqueName = hierarchy;
        Alias = alias;
    }
    
    public string HierarchyUniqueName { get; set; }
    public string Alias { get; set; }
}
