/*
 * Renders tuple log entries as a fixed-width text table with one row per entry, sorted by
 * worksheet row and then by column. Each row has the fixed columns followed by one column for each
 * distinct tuple key found across all entries.
 */
using Aspose.Cells;
using ElneNia.Utils.Static;
using System.Data;
using System.Text;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation
{
    public class PigmentTupleLogEntry
    {
        public Cell Cell { get; set; }

        public Dictionary<string, string> Tuple { get; set; }

        public object Value { get; set; }

        public bool Hit { get; set; }

        public static string PrintReport(List<PigmentTupleLogEntry> tuples)
        {
            var result = new StringBuilder();
            using var dataTable = new DataTable();

            // Keys are gathered in first-seen order and become the trailing columns. An entry
            // whose Tuple is null throws here.
            var tupleIds = tuples.SelectMany(x => x.Tuple.Select(y => y.Key)).DistinctBy(x => x).ToList();
            dataTable.Columns.Add("Row");
            dataTable.Columns.Add("Column");
            dataTable.Columns.Add("Cell");
            dataTable.Columns.Add("Status");
            dataTable.Columns.Add("Value");
            dataTable.Columns.Add("Workspace");
            dataTable.Columns.Add("Model");
            dataTable.Columns.Add("Module");
            dataTable.Columns.Add("View");
            foreach (var tupleId in tupleIds)
                dataTable.Columns.Add(tupleId);

            // Grouping by row, sorting the groups and then sorting each group by column gives a
            // row-major ordering of the cells.
            foreach (IGrouping<int, PigmentTupleLogEntry> rowGrouping in tuples.GroupBy(x => x.Cell.Row).OrderBy(x => x.Key))
            {
                var list = rowGrouping.OrderBy(x => x.Cell.Column).ToList();
                foreach (var tuple in list)
                {
                    DataRow row = dataTable.NewRow();
                    row["Row"] = tuple.Cell.Row;
                    row["Column"] = tuple.Cell.Column;
                    row["Cell"] = tuple.Cell.Name;
                    // Hit is shown as "Hit", and anything else as "Miss".
                    row["Status"] = tuple.Hit ? "Hit" : "Miss";
                    row["Value"] = tuple.Value;
                    foreach (var tupleId in tupleIds)
                        row[tupleId] = tuple?.Tuple?.GetValueOrDefault(tupleId, string.Empty) ?? string.Empty;

                    dataTable.Rows.Add(row);
                }
            }

            result.AppendLine(dataTable.ToFixedStringTable());
            dataTable.Dispose();

            return result.ToString();
        }
    }
}
