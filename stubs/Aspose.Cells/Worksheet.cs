// Stand-in for Aspose.Cells: worksheets and their collection, over ClosedXML worksheets.
using ClosedXML.Excel;
using Aspose.Cells.Charts;
using Aspose.Cells.Drawing;
using Aspose.Cells.Pivot;
using Aspose.Cells.Properties;
using Aspose.Cells.Tables;
using Aspose.Cells.WebExtensions;

namespace Aspose.Cells
{
    public enum SheetType { Worksheet, Chart, VB, Dialog }
    public enum VisibilityType { Visible, Hidden, VeryHidden }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly Workbook _book;
        private readonly List<Worksheet> _sheets = new();
        internal WorksheetCollection(Workbook book) { _book = book; Reload(); }

        internal void Reload()
        {
            _sheets.Clear();
            foreach (var ws in _book.X.Worksheets.OrderBy(w => w.Position)) _sheets.Add(new Worksheet(_book, ws));
        }

        public Worksheet this[int index] => _sheets[index];
        public Worksheet this[string name] => _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Count => _sheets.Count;
        public int ActiveSheetIndex
        {
            get { var i = _sheets.FindIndex(s => s.X.TabActive); return i < 0 ? 0 : i; }
            set { for (int i = 0; i < _sheets.Count; i++) { _sheets[i].X.TabActive = i == value; _sheets[i].X.TabSelected = i == value; } }
        }
        public Worksheet ActiveSheet => _sheets.Count == 0 ? null : _sheets[ActiveSheetIndex];
        public NameCollection Names => new NameCollection(_book);
        public ExternalLinkCollection ExternalLinks { get; } = new ExternalLinkCollection();
        public WebExtensionCollection WebExtensions { get; } = new WebExtensionCollection();
        public WebExtensionTaskPaneCollection WebExtensionTaskPanes { get; } = new WebExtensionTaskPaneCollection();

        public int Add() => Add(SheetType.Worksheet);
        public int Add(SheetType type)
        {
            int n = _sheets.Count + 1;
            while (this["Sheet" + n] != null) n++;
            Add("Sheet" + n);
            return _sheets.Count - 1;
        }

        public Worksheet Add(string name)
        {
            var ws = new Worksheet(_book, _book.X.AddWorksheet(name));
            _sheets.Add(ws);
            return ws;
        }

        public Worksheet Insert(int index, SheetType type, string name)
        {
            var ws = new Worksheet(_book, _book.X.AddWorksheet(name, index + 1));
            _sheets.Insert(index, ws);
            return ws;
        }

        public int AddCopy(string sheetName) => AddCopy(this[sheetName].Index);
        public int AddCopy(int index)
        {
            var src = _sheets[index];
            string name = src.Name;
            for (int n = 2; ; n++) { name = $"{TrimName(src.Name, $" ({n})")} ({n})"; if (this[name] == null) break; }
            var copy = new Worksheet(_book, src.X.CopyTo(name));
            copy.CopyResults(src);
            _sheets.Add(copy);
            return _sheets.Count - 1;
        }

        public void AddCopy(Worksheet[] sheets, int[] dest)
        {
            foreach (var s in sheets) AddCopy(s.Index);
        }

        private static string TrimName(string name, string suffix) => name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name;

        public void RemoveAt(int index)
        {
            var ws = _sheets[index];
            _sheets.RemoveAt(index);
            ws.X.Delete();
        }

        public void RemoveAt(string name)
        {
            var ws = this[name];
            if (ws != null) RemoveAt(ws.Index);
        }

        public void Clear() { while (_sheets.Count > 0) RemoveAt(0); }

        public Range[] GetNamedRanges() => _book.X.DefinedNames.Select(n => RangeOf(n)).Where(r => r != null).ToArray();
        public Range[] GetNamedRangesAndTables() => GetNamedRanges();

        public Range GetRangeByName(string name) => GetRangeByName(name, -1, false);
        public Range GetRangeByName(string name, int sheetIndex, bool includeTable)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string sheetPart = null, local = name;
            int bang = name.LastIndexOf('!');
            if (bang > 0) { sheetPart = name.Substring(0, bang).Trim('\'').Replace("''", "'"); local = name.Substring(bang + 1); }
            var sheet = sheetPart != null ? this[sheetPart] : null;
            if (sheetPart != null && sheet == null) return null;
            IXLDefinedName dn = null;
            if (sheet != null) sheet.X.DefinedNames.TryGetValue(local, out dn);
            if (dn == null) _book.X.DefinedNames.TryGetValue(local, out dn);
            if (dn != null) return RangeOf(dn);
            if (sheet != null && CellsHelper.TryParseArea(local, out var r1, out var c1, out var r2, out var c2))
                return new Range(sheet, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
            return null;
        }

        internal Range RangeOf(IXLDefinedName dn)
        {
            var rng = dn.Ranges.FirstOrDefault();
            if (rng == null) return null;
            var ws = _sheets.FirstOrDefault(s => s.X == rng.Worksheet);
            if (ws == null) return null;
            var first = rng.RangeAddress.FirstAddress; var last = rng.RangeAddress.LastAddress;
            return new Range(ws, first.RowNumber - 1, first.ColumnNumber - 1, last.RowNumber - first.RowNumber + 1, last.ColumnNumber - first.ColumnNumber + 1) { NameValue = dn.Name };
        }

        public Worksheet[] GetWorksheetsByNames(string[] names) => names.Select(n => this[n]).Where(s => s != null).ToArray();

        internal int IndexOf(Worksheet ws) => _sheets.IndexOf(ws);
        internal Worksheet Find(IXLWorksheet x) => _sheets.FirstOrDefault(s => s.X == x);
        internal void Move(Worksheet ws, int index) { _sheets.Remove(ws); _sheets.Insert(index, ws); ws.X.Position = index + 1; }

        public IEnumerator<Worksheet> GetEnumerator() => _sheets.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Worksheet
    {
        internal IXLWorksheet X;
        internal readonly Dictionary<long, object> Results = new();
        public Workbook Workbook { get; }
        public Cells Cells { get; }
        public PageSetup PageSetup { get; }
        public CustomPropertyCollection CustomProperties { get; } = new CustomPropertyCollection();
        public ChartCollection Charts { get; } = new ChartCollection();
        public PictureCollection Pictures { get; }
        public ShapeCollection Shapes { get; } = new ShapeCollection();
        public TextBoxCollection TextBoxes { get; } = new TextBoxCollection();
        public CommentCollection Comments { get; }
        public ListObjectCollection ListObjects { get; }
        public PivotTableCollection PivotTables { get; } = new PivotTableCollection();
        public ConditionalFormattingCollection ConditionalFormattings { get; } = new ConditionalFormattingCollection();
        public HorizontalPageBreakCollection HorizontalPageBreaks { get; }
        public VerticalPageBreakCollection VerticalPageBreaks { get; }
        public HyperlinkCollection Hyperlinks { get; } = new HyperlinkCollection();
        public ValidationCollection Validations { get; } = new ValidationCollection();
        public WorksheetViewCollection Views { get; } = new WorksheetViewCollection();
        public string CodeName { get; set; }
        public string UniqueId { get; } = Guid.NewGuid().ToString();
        public SheetType Type => SheetType.Worksheet;

        internal Worksheet(Workbook book, IXLWorksheet x)
        {
            Workbook = book; X = x;
            Cells = new Cells(this);
            PageSetup = new PageSetup(this);
            Pictures = new PictureCollection(this);
            Comments = new CommentCollection(this);
            ListObjects = new ListObjectCollection(this);
            HorizontalPageBreaks = new HorizontalPageBreakCollection(this);
            VerticalPageBreaks = new VerticalPageBreakCollection(this);
        }

        public string Name
        {
            get => X.Name;
            set { if (X.Name != value) X.Name = value; }
        }
        public int Index
        {
            get => Workbook.Worksheets.IndexOf(this);
        }
        public void MoveTo(int index) => Workbook.Worksheets.Move(this, index);

        public bool IsVisible
        {
            get => X.Visibility == XLWorksheetVisibility.Visible;
            set => X.Visibility = value ? XLWorksheetVisibility.Visible : XLWorksheetVisibility.Hidden;
        }
        public VisibilityType VisibilityType
        {
            get => (VisibilityType)(int)X.Visibility;
            set => X.Visibility = (XLWorksheetVisibility)(int)value;
        }
        public bool IsSelected { get => X.TabSelected; set => X.TabSelected = value; }
        public bool IsGridlinesVisible { get => X.ShowGridLines; set => X.ShowGridLines = value; }
        public bool IsRowColumnHeadersVisible { get => X.ShowRowColHeaders; set => X.ShowRowColHeaders = value; }
        public int Zoom { get => X.SheetView.ZoomScale; set => X.SheetView.ZoomScale = value; }
        public System.Drawing.Color TabColor
        {
            get => X.TabColor.HasValue && X.TabColor.ColorType == XLColorType.Color ? X.TabColor.Color : System.Drawing.Color.Empty;
            set => X.SetTabColor(value.IsEmpty ? XLColor.NoColor : XLColor.FromColor(value));
        }

        public void Copy(Worksheet source)
        {
            // Aspose-style copy into this sheet: the content of the source replaces this sheet's.
            X.Clear();
            source.X.RangeUsed()?.CopyTo(X.Cell(source.X.RangeUsed().RangeAddress.FirstAddress.RowNumber, source.X.RangeUsed().RangeAddress.FirstAddress.ColumnNumber));
            CopyResults(source);
        }

        internal long KeyOf(int row, int column) => ((long)row << 16) | (uint)column;

        /// <summary>Moves kept formula results when rows or columns are inserted (delta &gt; 0) or deleted (delta &lt; 0).</summary>
        internal void ShiftResults(int index, int delta, bool rows)
        {
            var moved = new Dictionary<long, object>();
            foreach (var kv in Results)
            {
                int r = (int)(kv.Key >> 16), c = (int)(kv.Key & 0xFFFF);
                int at = rows ? r : c;
                if (at >= index)
                {
                    if (delta < 0 && at < index - delta) continue;
                    at += delta;
                }
                moved[rows ? KeyOf(at, c) : KeyOf(r, at)] = kv.Value;
            }
            Results.Clear();
            foreach (var kv in moved) Results[kv.Key] = kv.Value;
        }

        internal void CopyResults(Worksheet source) { foreach (var kv in source.Results) Results[kv.Key] = kv.Value; }

        public void CalculateFormula(CalculationOptions options, bool recursive) => new Evaluator(Workbook, options).CalculateAll(this);
        public void AutoFitColumns() => X.Columns().AdjustToContents();
        public void AutoFitColumns(int first, int last) => X.Columns(first + 1, last + 1).AdjustToContents();
        public void AutoFitColumns(AutoFitterOptions options) => AutoFitColumns();
        public void AutoFitColumn(int col) => X.Column(col + 1).AdjustToContents();
        public void AutoFitColumn(int col, int firstRow, int lastRow) => X.Column(col + 1).AdjustToContents(firstRow + 1, lastRow + 1);
        public void AutoFitRows() => X.Rows().AdjustToContents();
        public void AutoFitRows(AutoFitterOptions options) => AutoFitRows();
        public void AutoFitRows(bool onlyAuto) => AutoFitRows();
        public void AutoFitRow(int row) => X.Row(row + 1).AdjustToContents();
        public void AutoFitRow(int row, int firstCol, int lastCol) => X.Row(row + 1).AdjustToContents(firstCol + 1, lastCol + 1);

        public void RemoveAutoFilter() => X.AutoFilter.Clear();
        public void FreezePanes(int row, int column, int freezedRows, int freezedColumns) { X.SheetView.FreezeRows(freezedRows); X.SheetView.FreezeColumns(freezedColumns); }
        public void UnFreezePanes() { X.SheetView.FreezeRows(0); X.SheetView.FreezeColumns(0); }
        public void ClearComments() { }
        public void Protect(ProtectionType type) { }
        public void Unprotect() { }
        public bool IsProtected => X.IsProtected;
        public override string ToString() => Name;
    }

    public enum ProtectionType { All, Contents, Objects, Scenarios, Structure, Windows, None }

    public class AutoFitterOptions
    {
        public bool OnlyAuto { get; set; }
        public bool AutoFitMergedCells { get; set; }
        public bool IgnoreHidden { get; set; }
    }

    public class WorksheetView { public int Zoom { get; set; } public bool DisplayZeros { get; set; } = true; }
    public class WorksheetViewCollection : List<WorksheetView> { }
    public class Hyperlink { public string Address { get; set; } public string TextToDisplay { get; set; } public CellArea Area { get; set; } }
    public class HyperlinkCollection : List<Hyperlink> { }
    public class Validation { public string Formula1 { get; set; } public ValidationType Type { get; set; } public List<CellArea> Areas { get; } = new(); }
    public enum ValidationType { AnyValue, WholeNumber, Decimal, List, Date, Time, TextLength, Custom }
    public class ValidationCollection : List<Validation> { }
    public class ConditionalFormattingCollection : List<object> { }
    /// <summary>Cell comments, kept by ClosedXML.</summary>
    public class CommentCollection : IEnumerable<Comment>
    {
        private readonly Worksheet _ws;
        internal CommentCollection(Worksheet ws) => _ws = ws;
        private List<Comment> All() => _ws.X.CellsUsed(XLCellsUsedOptions.Comments).Select(c => new Comment(c)).ToList();
        public int Count => All().Count;
        public Comment this[int index] => All()[index];
        public Comment this[string cellName] => All().FirstOrDefault(c => c.CellName == cellName);
        public Comment this[int row, int column] => this[CellsHelper.CellIndexToName(row, column)];
        public int Add(int row, int column)
        {
            var cell = _ws.X.Cell(row + 1, column + 1);
            if (!cell.HasComment) cell.CreateComment();
            return All().FindIndex(c => c.CellName == CellsHelper.CellIndexToName(row, column));
        }
        public int Add(string cellName) { CellsHelper.CellNameToIndex(cellName, out var r, out var c); return Add(r, c); }
        public void RemoveAt(string cellName) { var c = this[cellName]; c?.X.Clear(XLClearOptions.Comments); }
        public void Clear() { foreach (var c in All()) c.X.Clear(XLClearOptions.Comments); }
        public IEnumerator<Comment> GetEnumerator() => All().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class Comment
    {
        internal readonly IXLCell X;
        internal Comment(IXLCell x) { X = x; }
        public string CellName => X.Address.ToStringRelative();
        public int Row => X.Address.RowNumber - 1;
        public int Column => X.Address.ColumnNumber - 1;
        public string Note { get => X.GetComment().Text; set { var c = X.GetComment(); c.ClearText(); c.AddText(value ?? ""); } }
        public string Author { get => X.GetComment().Author; set => X.GetComment().Author = value; }
        public bool AutoSize { get => X.GetComment().Style.Alignment.AutomaticSize; set => X.GetComment().Style.Alignment.AutomaticSize = value; }
        public bool IsVisible { get => X.GetComment().Visible; set => X.GetComment().Visible = value; }
        public Drawing.CommentShape CommentShape => new Drawing.CommentShape();
    }

    public class ExternalLink { public string DataSource { get; set; } public bool IsReferred { get; set; } }
    public class ExternalLinkCollection : List<ExternalLink>
    {
        public void Clear(bool updateReferencesAsLocal) => Clear();
        public void RemoveAt(int index, bool updateReferencesAsLocal) => RemoveAt(index);
    }

    public class HorizontalPageBreakCollection : IEnumerable<HorizontalPageBreak>
    {
        private readonly Worksheet _ws;
        internal HorizontalPageBreakCollection(Worksheet ws) => _ws = ws;
        public int Count => _ws.X.PageSetup.RowBreaks.Count;
        public int Add(int row) { _ws.X.PageSetup.AddHorizontalPageBreak(row); return Count - 1; }
        public void Clear() => _ws.X.PageSetup.RowBreaks.Clear();
        public IEnumerator<HorizontalPageBreak> GetEnumerator() => _ws.X.PageSetup.RowBreaks.Select(r => new HorizontalPageBreak { Row = r }).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class HorizontalPageBreak { public int Row { get; set; } public int StartColumn { get; set; } public int EndColumn { get; set; } = 16383; }
    public class VerticalPageBreakCollection : IEnumerable<VerticalPageBreak>
    {
        private readonly Worksheet _ws;
        internal VerticalPageBreakCollection(Worksheet ws) => _ws = ws;
        public int Count => _ws.X.PageSetup.ColumnBreaks.Count;
        public int Add(int column) { _ws.X.PageSetup.AddVerticalPageBreak(column); return Count - 1; }
        public void Clear() => _ws.X.PageSetup.ColumnBreaks.Clear();
        public IEnumerator<VerticalPageBreak> GetEnumerator() => _ws.X.PageSetup.ColumnBreaks.Select(c => new VerticalPageBreak { Column = c }).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class VerticalPageBreak { public int Column { get; set; } public int StartRow { get; set; } public int EndRow { get; set; } = 1048575; }

    public class NameCollection : IEnumerable<Name>
    {
        private readonly Workbook _book;
        internal NameCollection(Workbook book) => _book = book;
        private IEnumerable<Name> All() => _book.X.DefinedNames.Select(n => new Name(_book, n, -1))
            .Concat(_book.Worksheets.SelectMany(ws => ws.X.DefinedNames.Select(n => new Name(_book, n, ws.Index))));
        public int Count => All().Count();
        public Name this[int index] => All().ElementAt(index);
        public Name this[string text] => All().FirstOrDefault(n => string.Equals(n.Text, text, StringComparison.OrdinalIgnoreCase) || string.Equals(n.FullText, text, StringComparison.OrdinalIgnoreCase));
        public int Add(string text)
        {
            _book.X.DefinedNames.Add(text, "#REF!");
            return Count - 1;
        }
        public void Remove(string text)
        {
            var n = this[text];
            if (n == null) return;
            if (n.SheetIndex < 0) _book.X.DefinedNames.Delete(n.Text);
            else _book.Worksheets[n.SheetIndex].X.DefinedNames.Delete(n.Text);
        }
        public void Remove(string[] texts) { foreach (var t in texts) Remove(t); }
        public void RemoveAt(int index) => Remove(this[index].FullText);
        public IEnumerator<Name> GetEnumerator() => All().ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Name
    {
        private readonly Workbook _book;
        private readonly IXLDefinedName _x;
        internal Name(Workbook book, IXLDefinedName x, int sheetIndex) { _book = book; _x = x; SheetIndex = sheetIndex; }
        public string Text => _x.Name;
        public string FullText => SheetIndex < 0 ? _x.Name : _book.Worksheets[SheetIndex].Name + "!" + _x.Name;
        public int SheetIndex { get; }
        public bool IsVisible { get => _x.Visible; set => _x.Visible = value; }
        public string Comment { get => _x.Comment; set => _x.Comment = value; }
        public string RefersTo
        {
            get => "=" + _x.RefersTo;
            set
            {
                var scope = SheetIndex < 0 ? _book.X.DefinedNames : _book.Worksheets[SheetIndex].X.DefinedNames;
                string name = _x.Name;
                scope.Delete(name);
                scope.Add(name, value.TrimStart('='));
            }
        }
        public bool IsReferred => true;
        public Range GetRange() => _book.Worksheets.RangeOf(_x);
        public Range GetRange(int sheetIndex, int row, int column) => GetRange();
        public ReferredArea[] GetReferredAreas(bool recalculate)
        {
            var r = GetRange();
            return r == null ? null : new[] { new ReferredArea(r) };
        }
        public override string ToString() => FullText;
    }
}
