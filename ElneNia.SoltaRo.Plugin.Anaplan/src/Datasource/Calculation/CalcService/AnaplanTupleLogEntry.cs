/*
 * Records, for one spreadsheet cell, the workspace, model, module, view and dimension members it
 * maps to, its value and whether it was a hit. PrintReport lays a list of these records out as a
 * text table with one row per record.
 */
using Aspose.Cells;
using System.Data;
using System.Text;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;

public class AnaplanTupleLogEntry
{

    public string Workspace { get; set; }
    public string Model { get; set; }
    public string Module { get; set; }
    public string View { get; set; }
    public Cell Cell { get; set; }
    public Dictionary<string, string> Tuple { get; set; }
    public object Value { get; set; }
    public bool Hit { get; set; }

    public static string PrintReport(List<AnaplanTupleLogEntry> tuples)
    {
        var sb = new StringBuilder();

        using var dataTable = new DataTable();

        // Every dimension name seen in any entry becomes a column after the nine fixed ones. A
        // name equal to a fixed column such as "Row" makes Columns.Add throw
        // DuplicateNameException.
        var dimensionNames = tuples
            .SelectMany(x => x.Tuple.Select(y => y.Key))
            .DistinctBy(x => x)
            .ToList();

        dataTable.Columns.Add("Row");
        dataTable.Columns.Add("Column");
        dataTable.Columns.Add("Cell");

        dataTable.Columns.Add("Status");
        dataTable.Columns.Add("Value");

        dataTable.Columns.Add("Workspace");
        dataTable.Columns.Add("Model");
        dataTable.Columns.Add("Module");
        dataTable.Columns.Add("View");

        foreach (var item in dimensionNames)
        {
            dataTable.Columns.Add(item);
        }

        // Rows come out ordered by cell row, then by column within each row, whatever order the
        // input list had.
        var rows = tuples.GroupBy(x => x.Cell.Row).OrderBy(x => x.Key);
        foreach (var row in rows)
        {
            var cols = row.ToList().OrderBy(x => x.Cell.Column);

            foreach (var c in cols.ToList())
            {
                var newRow = dataTable.NewRow();

                newRow["Row"] = c.Cell.Row;
                newRow["Column"] = c.Cell.Column;
                newRow["Cell"] = c.Cell.Name;
                newRow["Status"] = c.Hit ? "Hit" : "Miss";
                newRow["Value"] = c.Value;
                newRow["Workspace"] = c.Workspace;
                newRow["Model"] = c.Model;
                newRow["Module"] = c.Module;
                newRow["View"] = c.View;

                foreach (var item in dimensionNames)
                {
                    // An entry that lacks a dimension some other entry has gets an empty string in
                    // that column.
                    newRow[item] = c?.Tuple?.GetValueOrDefault(item, string.Empty) ?? string.Empty;
                }

                dataTable.Rows.Add(newRow);
            }
        }

        sb.AppendLine(dataTable.ToFixedStringTable());

        dataTable.Dispose();

        return sb.ToString();
    }
}
