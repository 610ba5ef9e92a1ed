/*
 * Parses a report node into its filters, rows and columns. Filters may be null, while rows and
 * columns are lists read from rows/row and cols/col.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response;

public class AIReport
{
    public AIReport()
    {
    }

    public static AIReport CreateInstance(XmlNode node)
    {
        if (node is null)
            return null;
        return new AIReport(node);
    }

    private AIReport(XmlNode node)
    {
        Filters = AIFilters.CreateInstance(node.SelectSingleNode("filters"));
        Rows = node.SelectNodes("rows/row").OfType<XmlNode>().Select(x => new AIRow(x)).ToList();
        Columns = node.SelectNodes("cols/col").OfType<XmlNode>().Select(x => new AICol(x)).ToList();
    }

    public AIFilters Filters { get; set; }
    public List<AIRow> Rows { get; set; }
    public List<AICol> Columns { get; set; }

    /// <summary>
    /// Label counts come from the first row and the first column only; for example, rows with two
    /// coords give two label columns, and an empty list gives 0.
    /// </summary>
    public int NumColumnsOfRowLabels => Rows.FirstOrDefault()?.Coordinates.Count ?? 0;
    public int NumRowsOfColumnLabels => Columns.FirstOrDefault()?.Coordinates.Count ?? 0;
    public int NumberOfDataColumns => Columns.Count;
}
