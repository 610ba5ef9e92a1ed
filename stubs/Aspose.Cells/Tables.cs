// Stand-in for Aspose.Cells: Excel tables (list objects) over ClosedXML tables.
using ClosedXML.Excel;

namespace Aspose.Cells.Tables
{
    public class ListObject
    {
        private readonly Worksheet _ws;
        internal readonly IXLTable X;
        internal ListObject(Worksheet ws, IXLTable x) { _ws = ws; X = x; }
        public string DisplayName { get => X.Name; set => X.Name = value; }
        public int StartRow => X.RangeAddress.FirstAddress.RowNumber - 1;
        public int StartColumn => X.RangeAddress.FirstAddress.ColumnNumber - 1;
        public int EndRow => X.RangeAddress.LastAddress.RowNumber - 1;
        public int EndColumn => X.RangeAddress.LastAddress.ColumnNumber - 1;
        public bool ShowHeaderRow { get => X.ShowHeaderRow; set => X.ShowHeaderRow = value; }
        public Range DataRange
        {
            get
            {
                int first = StartRow + (X.ShowHeaderRow ? 1 : 0), last = EndRow - (X.ShowTotalsRow ? 1 : 0);
                return _ws.Cells.CreateRange(first, StartColumn, Math.Max(1, last - first + 1), EndColumn - StartColumn + 1);
            }
        }
        private AutoFilter _filter;
        public AutoFilter AutoFilter => _filter ??= new AutoFilter(this);
        /// <summary>
        /// The hasHeaders argument is ignored in this stub, so the header row keeps whatever
        /// ShowHeaderRow already says. Aspose.Cells uses this argument for the header row.
        /// </summary>
        public void Resize(int startRow, int startColumn, int endRow, int endColumn, bool hasHeaders) =>
            X.Resize(_ws.X.Range(startRow + 1, startColumn + 1, endRow + 1, endColumn + 1));
    }

    public class AutoFilter
    {
        private readonly ListObject _table;
        internal AutoFilter(ListObject table) { _table = table; Sorter = new DataSorter(table); }
        public DataSorter Sorter { get; }
    }

    public class ListObjectCollection : IEnumerable<ListObject>
    {
        private readonly Worksheet _ws;
        internal ListObjectCollection(Worksheet ws) => _ws = ws;
        public int Count => _ws.X.Tables.Count();
        public ListObject this[int index] => this.ElementAt(index);
        public ListObject this[string name] => this.FirstOrDefault(t => string.Equals(t.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<ListObject> GetEnumerator() => _ws.X.Tables.Select(t => new ListObject(_ws, t)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
