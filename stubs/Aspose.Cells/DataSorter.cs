// Stand-in for Aspose.Cells: sorts the rows of a cell area (or a table's data rows) by up to three key columns.
using Aspose.Cells.Tables;

namespace Aspose.Cells
{
    public enum SortOrder { Ascending, Descending }

    public class DataSorter
    {
        private readonly ListObject _table;
        internal DataSorter(ListObject table) => _table = table;
        /// <summary>Absolute column indexes of the sort keys; -1 when unused.</summary>
        public int Key1 { get; set; } = -1;
        public int Key2 { get; set; } = -1;
        public int Key3 { get; set; } = -1;
        public SortOrder Order1 { get; set; }
        public SortOrder Order2 { get; set; }
        public SortOrder Order3 { get; set; }
        public bool HasHeaders { get; set; }
        public bool CaseSensitive { get; set; }

        public void Clear() { Key1 = Key2 = Key3 = -1; Order1 = Order2 = Order3 = SortOrder.Ascending; }

        public void Sort()
        {
            if (_table == null) return;
            var r = _table.DataRange;
            var ws = r.Worksheet;
            Sort(ws.Cells, CellArea.CreateCellArea(r.FirstRow, r.FirstColumn, r.FirstRow + r.RowCount - 1, r.FirstColumn + r.ColumnCount - 1));
        }

        /// <summary>Sorts the area's rows (values, formulas and styles move with them); returns for each
        /// position the row index the moved row came from.</summary>
        public int[] Sort(Cells cells, CellArea area)
        {
            int first = area.StartRow + (HasHeaders ? 1 : 0), count = area.EndRow - first + 1;
            if (count <= 1) return null;
            var keys = new[] { (Key1, Order1), (Key2, Order2), (Key3, Order3) }.Where(k => k.Item1 >= 0).ToList();
            var order = Enumerable.Range(0, count).ToList();
            order.Sort((a, b) =>
            {
                foreach (var (key, dir) in keys)
                {
                    int c = Evaluator.CompareValues(cells[first + a, key].Value, cells[first + b, key].Value);
                    if (c != 0) return dir == SortOrder.Ascending ? c : -c;
                }
                return a.CompareTo(b);
            });
            if (order.SequenceEqual(Enumerable.Range(0, count))) return order.Select(o => first + o).ToArray();
            var ws = cells.Sheet;
            var width = area.EndColumn - area.StartColumn + 1;
            // Copy the area aside on a scratch sheet, then write the rows back in their new order.
            var scratch = ws.X.Workbook.AddWorksheet("~sort" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                ws.X.Range(first + 1, area.StartColumn + 1, first + count, area.EndColumn + 1).CopyTo(scratch.Cell(1, 1));
                var results = new Dictionary<(int, int), object>();
                for (int i = 0; i < count; i++)
                    for (int c = 0; c < width; c++)
                        if (ws.Results.TryGetValue(ws.KeyOf(first + i, area.StartColumn + c), out var v)) results[(i, c)] = v;
                for (int i = 0; i < count; i++)
                {
                    scratch.Range(order[i] + 1, 1, order[i] + 1, width).CopyTo(ws.X.Cell(first + i + 1, area.StartColumn + 1));
                    for (int c = 0; c < width; c++)
                    {
                        ws.Results.Remove(ws.KeyOf(first + i, area.StartColumn + c));
                        if (results.TryGetValue((order[i], c), out var v)) ws.Results[ws.KeyOf(first + i, area.StartColumn + c)] = v;
                    }
                }
            }
            finally { scratch.Delete(); }
            return order.Select(o => first + o).ToArray();
        }
    }
}
