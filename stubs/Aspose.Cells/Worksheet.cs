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
    /// <summary>
    /// Wraps ClosedXML worksheets as Aspose.Cells sheets. WorksheetCollection keeps one Worksheet
    /// per ClosedXML sheet in tab order. The comment, name, page-break and conditional-format
    /// collections read and write the ClosedXML objects on each access rather than keeping their
    /// own lists. Kept formula results live per sheet in Results, keyed by row and column, and are
    /// moved by ShiftResults or copied by CopyResults.
    /// </summary>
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
        /// <summary>
        /// Starts empty and is never filled from the workbook, unlike Aspose.Cells, where it lists
        /// the workbook's external links.
        /// </summary>
        public ExternalLinkCollection ExternalLinks { get; } = new ExternalLinkCollection();
        public WebExtensionCollection WebExtensions { get; } = new WebExtensionCollection();

        public int Add() => Add(SheetType.Worksheet);
        /// <summary>
        /// The type argument is ignored and a plain worksheet is always added, unlike Aspose.Cells,
        /// which adds a sheet of the given type such as a chart sheet.
        /// </summary>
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

        /// <summary>
        /// The dest indexes are ignored and every copy is appended at the end, unlike Aspose.Cells,
        /// which places each copy at its destination index.
        /// </summary>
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

        public Range[] GetNamedRanges() => _book.X.DefinedNames.Select(n => RangeOf(n)).Where(r => r != null).ToArray();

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

        internal int IndexOf(Worksheet ws) => _sheets.IndexOf(ws);
        internal Worksheet Append(IXLWorksheet x) { var ws = new Worksheet(_book, x); _sheets.Add(ws); return ws; }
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
        /// <summary>
        /// Charts, text boxes, pivot tables and custom properties start empty and are not read from
        /// the file, unlike Aspose.Cells, which loads those already in the workbook.
        /// </summary>
        public ChartCollection Charts { get; } = new ChartCollection();
        public PictureCollection Pictures { get; }
        public TextBoxCollection TextBoxes { get; } = new TextBoxCollection();
        public CommentCollection Comments { get; }
        public ListObjectCollection ListObjects { get; }
        public PivotTableCollection PivotTables { get; } = new PivotTableCollection();
        public ConditionalFormattingCollection ConditionalFormattings { get; }
        public HorizontalPageBreakCollection HorizontalPageBreaks { get; }
        public VerticalPageBreakCollection VerticalPageBreaks { get; }
        public string CodeName { get; set; }
        /// <summary>The sheet's id as Excel keeps it in the file (xr:uid); a new sheet gets a new one.</summary>
        public string UniqueId { get; set; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        /// <summary>
        /// Always Worksheet, unlike Aspose.Cells, which reports the sheet's own type.
        /// </summary>
        public SheetType Type => SheetType.Worksheet;

        internal Worksheet(Workbook book, IXLWorksheet x)
        {
            Workbook = book; X = x;
            Cells = new Cells(this);
            PageSetup = new PageSetup(this);
            Pictures = new PictureCollection(this);
            Comments = new CommentCollection(this);
            ConditionalFormattings = new ConditionalFormattingCollection(this);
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

        /// <summary>Moves the sheet to the given 0-based position in the workbook.</summary>
        public void MoveTo(int index) => Workbook.Worksheets.Move(this, Math.Max(0, Math.Min(Workbook.Worksheets.Count - 1, index)));

        /// <summary>The sheet tab's colour; Color.Empty when none is set.</summary>
        public System.Drawing.Color TabColor
        {
            get => X.TabColor == null || X.TabColor == XLColor.NoColor ? System.Drawing.Color.Empty : X.TabColor.Color;
            set => X.TabColor = value.IsEmpty ? XLColor.NoColor : XLColor.FromColor(value);
        }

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
        public void AutoFitColumn(int col) => X.Column(col + 1).AdjustToContents();
        public void AutoFitColumns(int firstColumn, int lastColumn) => X.Columns(firstColumn + 1, lastColumn + 1).AdjustToContents();
        public void AutoFitRows() => X.Rows().AdjustToContents();
        public void AutoFitRows(int startRow, int endRow) => X.Rows(startRow + 1, endRow + 1).AdjustToContents();
        public void AutoFitRow(int row) => X.Row(row + 1).AdjustToContents();

        public override string ToString() => Name;
    }

    /// <summary>The sheet's conditional formats (ClosedXML keeps them), each with the areas it covers.</summary>
    public class ConditionalFormattingCollection : IEnumerable<FormatConditionCollection>
    {
        private readonly Worksheet _ws;
        internal ConditionalFormattingCollection(Worksheet ws) => _ws = ws;
        public int Count => _ws.X.ConditionalFormats.Count();
        public FormatConditionCollection this[int index] => this.ElementAt(index);
        /// <summary>Takes the area out of every conditional format; formats left with no area are removed.</summary>
        public void RemoveArea(int startRow, int startColumn, int totalRows, int totalColumns)
        {
            var cut = _ws.X.Range(startRow + 1, startColumn + 1, startRow + totalRows, startColumn + totalColumns);
            foreach (var cf in _ws.X.ConditionalFormats.ToList())
                foreach (var r in cf.Ranges.ToList())
                    if (cut.Contains(r)) cf.Ranges.Remove(r);
            _ws.X.ConditionalFormats.Remove(cf => !cf.Ranges.Any());
        }
        public IEnumerator<FormatConditionCollection> GetEnumerator() => _ws.X.ConditionalFormats.Select(cf => new FormatConditionCollection(_ws, cf)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FormatConditionCollection
    {
        private readonly Worksheet _ws;
        private readonly IXLConditionalFormat _x;
        internal FormatConditionCollection(Worksheet ws, IXLConditionalFormat x) { _ws = ws; _x = x; }
        public int RangeCount => _x.Ranges.Count();
        public CellArea GetCellArea(int index) => CellArea.Of(_x.Ranges.ElementAt(index));
        public int AddArea(CellArea area)
        {
            _x.Ranges.Add(_ws.X.Range(area.StartRow + 1, area.StartColumn + 1, area.EndRow + 1, area.EndColumn + 1));
            return RangeCount - 1;
        }
    }
    /// <summary>Cell comments, kept by ClosedXML.</summary>
    public class CommentCollection : IEnumerable<Comment>
    {
        private readonly Worksheet _ws;
        internal CommentCollection(Worksheet ws) => _ws = ws;
        private List<Comment> All() => _ws.X.CellsUsed(XLCellsUsedOptions.Comments).Select(c => new Comment(c)).ToList();
        public int Count => All().Count;
        public Comment this[int index] => All()[index];
        public Comment this[string cellName] => All().FirstOrDefault(c => c.CellName == cellName);
        public int Add(int row, int column)
        {
            var cell = _ws.X.Cell(row + 1, column + 1);
            if (!cell.HasComment) cell.CreateComment();
            return All().FindIndex(c => c.CellName == CellsHelper.CellIndexToName(row, column));
        }
        public IEnumerator<Comment> GetEnumerator() => All().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class Comment
    {
        internal readonly IXLCell X;
        internal Comment(IXLCell x) { X = x; }
        public string CellName => X.Address.ToStringRelative();
        public string Note { get => X.GetComment().Text; set { var c = X.GetComment(); c.ClearText(); c.AddText(value ?? ""); } }
        public string Author { get => X.GetComment().Author; set => X.GetComment().Author = value; }
        public bool AutoSize { get => X.GetComment().Style.Alignment.AutomaticSize; set => X.GetComment().Style.Alignment.AutomaticSize = value; }
        /// <summary>
        /// Returns a new shape on each read that is not tied to the comment, so changes made to it
        /// are lost, unlike Aspose.Cells, where it is the comment's own drawing shape.
        /// </summary>
        public Drawing.CommentShape CommentShape => new Drawing.CommentShape();
    }

    public class ExternalLink { public string DataSource { get; set; } public bool IsReferred { get; set; } }
    public class ExternalLinkCollection : List<ExternalLink>
    {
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
            // "Sheet!Name" adds Name in that sheet's scope; a plain name is a workbook name.
            int bang = text.LastIndexOf('!');
            var sheet = bang > 0 ? _book.Worksheets[text.Substring(0, bang).Trim('\'').Replace("''", "'")] : null;
            if (sheet == null) { _book.X.DefinedNames.Add(text, "#REF!"); return Count - 1; }
            var local = text.Substring(bang + 1);
            sheet.X.DefinedNames.Add(local, "#REF!");
            return All().ToList().FindIndex(n => n.SheetIndex == sheet.Index && n.Text == local);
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
        public Range GetRange() => _book.Worksheets.RangeOf(_x);
        public override string ToString() => FullText;
    }
}
