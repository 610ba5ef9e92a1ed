/*
 * Splits a hierarchy unique name into a dimension name and a hierarchy name, and keeps the alias
 * it is given.
 */
using System.Text.RegularExpressions;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Model;

public class QuickReportHierarchy
{
    /// <summary>
    /// Example: "[Region].[Sales]" gives dimension Region and hierarchy Sales.
    /// </summary>
    private const string HierarchyRegexPattern = @"\[(?'dimension'.*)\].\[(?'hierarchy'.*)\]";

    public QuickReportHierarchy(string hierarchyUniqueName, string alias)
    {
        Alias = alias;
        ExtractHierarchyUniqueNameComponents(hierarchyUniqueName);
    }

    public string DimensionName { get; set; }
    public string HierarchyName { get; set; }
    public string Alias { get; set; }

    private void ExtractHierarchyUniqueNameComponents(string hierarchyUniqueName)
    {
        var regex = new Regex(HierarchyRegexPattern);

        var result = regex.Match(hierarchyUniqueName);

        // A name without brackets, e.g. "Region", becomes both the dimension name and the
        // hierarchy name.
        if (!result.Success)
        {
            DimensionName = hierarchyUniqueName;
            HierarchyName = hierarchyUniqueName;

            return;
        }

        DimensionName = result.Groups["dimension"].Value;
        HierarchyName = result.Groups["hierarchy"].Value;
    }
}
