// Turns a design sheet's crosstab (its metadata rows and columns and the
// sheet filters) into report requests, so that a grid is read in one call rather than cell by cell.
// Cells that these requests don't fill are read by the tuple table's own queries afterwards.
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

internal class CrosstabParser
{
    private readonly List<AxisElement> _rows;
    private readonly List<AxisElement> _cols;
    private readonly List<Element> _filters;

    public CrosstabParser(List<AxisElement> rows, List<AxisElement> cols, List<Element> filters)
    {
        _rows = rows;
        _cols = cols;
        _filters = filters;
    }

    /// <summary>
    /// One request for each pair of a row group and a column group, a group being the rows (or
    /// columns) that name the same dimensions. Filters on other dimensions become the request's
    /// filters. Groups with context or date components, which only a tuple can resolve, are left
    /// to the tuple queries.
    /// </summary>
    public List<AIReport> GetQueries(AdaptiveMetadata metadata)
    {
        var reports = new List<AIReport>();
        if (_filters.Any(x => x.EntityType == EntityType.Context || x.EntityType == EntityType.Component))
            return reports;

        foreach (var rowGroup in GetGroups(_rows))
        {
            foreach (var colGroup in GetGroups(_cols))
            {
                var axisKeys = rowGroup.First().Criteria.DimensionKeys.Concat(colGroup.First().Criteria.DimensionKeys).ToList();
                if (axisKeys.Count != axisKeys.Distinct().Count())
                    continue;

                var report = new AIReport(metadata);
                rowGroup.ForEach(x => report.AddRow(x.Criteria.GetTiers()));
                colGroup.ForEach(x => report.AddCol(x.Criteria.GetTiers()));
                foreach (var filter in _filters.Where(x => !axisKeys.Contains(x.DimensionKey)).GroupBy(x => x.DimensionKey))
                    report.AddFilter(new List<AITier> { Criteria.CreateTierFromList(filter.ToList()) });
                reports.Add(report);
            }
        }

        return reports;
    }

    private static List<List<AxisElement>> GetGroups(List<AxisElement> axis)
    {
        return axis.Where(x => x.Criteria != null && x.Criteria.AllElements.Any() && !x.Criteria.ContainsContext() && !x.Criteria.ContainsComponent())
            .GroupBy(x => x.Criteria.DimensionHash)
            .Select(x => x.ToList())
            .ToList();
    }
}
