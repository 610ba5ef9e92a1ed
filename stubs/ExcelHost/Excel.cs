// Stand-in for Microsoft.Office.Interop.Excel: the members the add-in calls, over an in-memory
// workbook (sheets with cell values, defined names, a small formula evaluator for references,
// names and constants). ApplicationClass plays Excel; Workbooks.Add, Worksheets.Add, Range.Value
// and Worksheet.Activate let a caller load a workbook as a user would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetType { xlWorksheet = -4167 }

    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);

    public interface _Application
    {
        string Version { get; }
        Microsoft.Office.Core.COMAddIns COMAddIns { get; }
        object ActiveSheet { get; }
        Workbook ActiveWorkbook { get; }
        Application Application { get; }
        bool DisplayAlerts { get; set; }
        Workbooks Workbooks { get; }
        object Selection { get; }
        WorksheetFunction WorksheetFunction { get; }
        object _Evaluate(object Name);
        object Run(object Macro);
        void Goto(object Reference, object Scroll);
    }

    public interface Application : _Application
    {
        event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        event AppEvents_SheetActivateEventHandler SheetActivate;
        event AppEvents_SheetChangeEventHandler SheetChange;
    }

    public interface WorksheetFunction
    {
        bool IsError(object Arg1);
    }

    public interface Workbooks : IEnumerable
    {
        int Count { get; }
        Workbook Add(object Template);
        Workbook this[object Index] { get; }
    }

    public interface Workbook
    {
        string Name { get; }
        Names Names { get; }
        Sheets Worksheets { get; }
        Application Application { get; }
        void Activate();
        void Close();
    }

    public interface Sheets : IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
        Worksheet Add(string name);
    }

    public interface Worksheet
    {
        string Name { get; set; }
        object Parent { get; }
        Names Names { get; }
        XlSheetType Type { get; }
        Application Application { get; }
        WorksheetRange Range { get; }
        Range Cells { get; }
        void Calculate();
        void Activate();
    }

    /// <summary>The parameterized Range property of a worksheet: Range["A1"] or Range["A1", "B2"].</summary>
    public sealed class WorksheetRange
    {
        private readonly SheetImpl _sheet;
        internal WorksheetRange(SheetImpl sheet) { _sheet = sheet; }

        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                // As in Excel, a worksheet's Range takes no reference to another sheet.
                var first = _sheet.Book.App.ParseReference(Convert.ToString(Cell1, CultureInfo.InvariantCulture), _sheet) is RangeImpl r && r.Sheet == _sheet ? r
                            : throw new ArgumentException("Invalid range: " + Cell1);
                if (Cell2 == null || Cell2 is System.Reflection.Missing) return first;
                var second = _sheet.Book.App.ParseReference(Convert.ToString(Cell2, CultureInfo.InvariantCulture), _sheet)
                             ?? throw new ArgumentException("Invalid range: " + Cell2);
                return new RangeImpl(_sheet, Math.Min(first.Row1, second.Row1), Math.Min(first.Col1, second.Col1),
                                     Math.Max(first.Row2, second.Row2), Math.Max(first.Col2, second.Col2));
            }
        }
    }

    public interface Range : IEnumerable
    {
        object Value { get; set; }
        object Value2 { get; set; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        int Count { get; }
        int Row { get; }
        int Column { get; }
        Areas Areas { get; }
        Worksheet Worksheet { get; }
        object this[object RowIndex, object ColumnIndex] { get; }
        string Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null);
        object Select();
    }

    public interface Areas : IEnumerable
    {
        int Count { get; }
        Range this[int Index] { get; }
    }

    public interface Names : IEnumerable
    {
        int Count { get; }
        Name Item(object Index, object IndexLocal = null, object RefersTo = null);
        Name Add(object Name, object RefersTo, object Visible = null);
    }

    public interface Name
    {
        string Name { get; }
        object RefersTo { get; set; }
        object RefersToR1C1 { get; }
        Range RefersToRange { get; }
        bool Visible { get; set; }
        Application Application { get; }
        void Delete();
    }

    /// <summary>The in-memory Excel application.</summary>
    public class ApplicationClass : Application, WorksheetFunction
    {
        // Error values as Excel hands them out through Value2 (#NAME? and #REF!).
        public const int ErrName = -2146826259;
        public const int ErrRef = -2146826265;

        private readonly WorkbooksImpl _workbooks;
        internal Range SelectionRange;

        public ApplicationClass()
        {
            _workbooks = new WorkbooksImpl(this);
            COMAddIns = new Microsoft.Office.Core.COMAddIns();
            // The version is fixed at 16.0 in this stub, while Excel reports the version that is
            // installed.
            Version = "16.0";
            // DisplayAlerts is only stored in this stub; nothing here reads it, while Excel uses
            // it to hold back its prompts and alerts.
            DisplayAlerts = true;
        }

        public string Version { get; set; }
        public Microsoft.Office.Core.COMAddIns COMAddIns { get; }
        public bool DisplayAlerts { get; set; }
        public Application Application => this;
        public Workbooks Workbooks => _workbooks;
        public WorksheetFunction WorksheetFunction => this;
        internal BookImpl ActiveBook { get; set; }
        public Workbook ActiveWorkbook => ActiveBook;
        public object ActiveSheet => ActiveBook?.ActiveSheet;
        public object Selection => SelectionRange;

        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetChangeEventHandler SheetChange;

        internal void RaiseWorkbookActivate(Workbook wb) => WorkbookActivate?.Invoke(wb);
        internal void RaiseSheetActivate(Worksheet ws) => SheetActivate?.Invoke(ws);
        internal void RaiseSheetChange(Worksheet ws, Range r) => SheetChange?.Invoke(ws, r);
        internal void RaiseSelectionChange(Worksheet ws, Range r) => SheetSelectionChange?.Invoke(ws, r);
        internal bool RaiseWorkbookBeforeClose(Workbook wb)
        {
            var cancel = false;
            WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }

        /// <summary>No VBA project is loaded, so every macro is unknown, as Excel reports it.</summary>
        public object Run(object Macro)
        {
            throw new System.Runtime.InteropServices.COMException("Cannot run the macro '" + Macro + "'. The macro may not be available in this workbook.");
        }

        public void Goto(object Reference, object Scroll)
        {
            var range = Reference as RangeImpl ?? (Reference is string s ? ParseReference(s, ActiveBook?.ActiveSheet) : null);
            if (range == null) throw new ArgumentException("Reference is not valid.");
            range.Sheet.Activate();
            range.Select();
        }

        /// <summary>
        /// Only the #NAME? and #REF! codes count as errors in this stub, unlike Excel's ISERROR,
        /// which is true for every error value, such as #N/A, #VALUE! and #DIV/0!.
        /// </summary>
        public bool IsError(object Arg1)
        {
            var value = Arg1 is Range r ? r.Value2 : Arg1;
            return value is int code && (code == ErrName || code == ErrRef);
        }

        public object _Evaluate(object Name) => Evaluate(Convert.ToString(Name, CultureInfo.InvariantCulture), ActiveBook?.ActiveSheet);

        /// <summary>Evaluates a string constant, a number, a cell or range reference or a defined name.</summary>
        internal object Evaluate(string formula, SheetImpl context)
        {
            var text = (formula ?? "").Trim();
            if (text.StartsWith("=")) text = text.Substring(1).Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
            var range = ParseReference(text, context);
            if (range != null) return range;
            var name = context?.FindName(text) ?? context?.Book.FindBookName(text);
            if (name != null) return Evaluate(Convert.ToString(name.RefersTo, CultureInfo.InvariantCulture), name.Sheet ?? context);
            // Any other text, such as a formula with an operator or a function call, ends here as
            // #NAME?, while Excel would calculate it.
            return ErrName;
        }

        private static readonly Regex RefPattern = new Regex(
            @"^(?:(?:'(?<sheet>(?:[^']|'')+)'|(?<sheet>[A-Za-z_][\w\.]*))!)?\$?(?<c1>[A-Za-z]{1,3})\$?(?<r1>\d+)(?::\$?(?<c2>[A-Za-z]{1,3})\$?(?<r2>\d+))?$");

        private static readonly Regex R1C1Pattern = new Regex(
            @"^(?:(?:'(?<sheet>(?:[^']|'')+)'|(?<sheet>[A-Za-z_][\w\.]*))!)?R(?<r1>\d+)C(?<c1>\d+)(?::R(?<r2>\d+)C(?<c2>\d+))?$");

        internal RangeImpl ParseReference(string text, SheetImpl context)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            var m = RefPattern.Match(text);
            var r1c1 = false;
            if (!m.Success)
            {
                m = R1C1Pattern.Match(text);
                r1c1 = true;
            }
            if (!m.Success) return null;

            var sheet = context;
            if (m.Groups["sheet"].Success)
            {
                sheet = (context?.Book ?? ActiveBook)?.FindSheet(m.Groups["sheet"].Value.Replace("''", "'"));
                if (sheet == null) return null;
            }
            if (sheet == null) return null;

            int ColOf(string s) => r1c1 ? int.Parse(s) : ColumnNumber(s);
            var row1 = int.Parse(m.Groups["r1"].Value);
            var col1 = ColOf(m.Groups["c1"].Value);
            var row2 = m.Groups["r2"].Success ? int.Parse(m.Groups["r2"].Value) : row1;
            var col2 = m.Groups["c2"].Success ? ColOf(m.Groups["c2"].Value) : col1;
            if (row1 < 1 || col1 < 1 || col1 > 16384 || col2 > 16384) return null;
            return new RangeImpl(sheet, Math.Min(row1, row2), Math.Min(col1, col2), Math.Max(row1, row2), Math.Max(col1, col2));
        }

        internal static int ColumnNumber(string letters)
        {
            var n = 0;
            foreach (var ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        internal static string ColumnLetters(int column)
        {
            var name = "";
            while (column > 0)
            {
                var mod = (column - 1) % 26;
                name = (char)('A' + mod) + name;
                column = (column - mod) / 26;
            }
            return name;
        }
    }

    internal class WorkbooksImpl : Workbooks
    {
        private readonly ApplicationClass _app;
        internal readonly List<BookImpl> Books = new List<BookImpl>();
        internal WorkbooksImpl(ApplicationClass app) { _app = app; }

        public int Count => Books.Count;

        /// <summary>Creates an empty workbook named by Template (for example "Book1.xlsx") and activates it.</summary>
        public Workbook Add(object Template)
        {
            // Template is taken as the new book's name in this stub, unlike Excel, which opens
            // Template as the file that the new book is based on.
            var name = Template as string ?? "Book" + (Books.Count + 1);
            // The new workbook has no worksheets until Worksheets.Add is called, unlike Excel,
            // which always creates a workbook with at least one sheet.
            var book = new BookImpl(_app, name);
            Books.Add(book);
            book.Activate();
            return book;
        }

        public Workbook this[object Index] =>
            Index is int i ? Books[i - 1] : Books.First(b => string.Equals(b.Name, (string)Index, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => Books.GetEnumerator();
    }

    internal class BookImpl : Workbook, Sheets
    {
        internal readonly ApplicationClass App;
        internal readonly List<SheetImpl> SheetList = new List<SheetImpl>();
        internal readonly NamesImpl BookNames;
        internal SheetImpl ActiveSheet;

        internal BookImpl(ApplicationClass app, string name)
        {
            App = app;
            Name = name;
            BookNames = new NamesImpl(this, null);
        }

        public string Name { get; }
        public Names Names => BookNames;
        public Sheets Worksheets => this;
        public Application Application => App;
        public int Count => SheetList.Count;

        public object this[object Index] =>
            Index is int i ? SheetList[i - 1] : (object)FindSheet(Convert.ToString(Index)) ?? throw new ArgumentException("Sheet not found: " + Index);

        public Worksheet Add(string name)
        {
            var sheet = new SheetImpl(this, name);
            SheetList.Add(sheet);
            // The new sheet becomes active only when the book had no active sheet, and no
            // SheetActivate is raised, unlike Excel's Sheets.Add, which always activates the sheet
            // it adds.
            if (ActiveSheet == null) ActiveSheet = sheet;
            return sheet;
        }

        internal SheetImpl FindSheet(string name) =>
            SheetList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        internal NameImpl FindBookName(string name) =>
            BookNames.All.FirstOrDefault(n => n.Sheet == null && string.Equals(n.LocalName, name, StringComparison.OrdinalIgnoreCase));

        public void Activate()
        {
            App.ActiveBook = this;
            App.RaiseWorkbookActivate(this);
        }

        public void Close()
        {
            if (App.RaiseWorkbookBeforeClose(this)) return;
            ((WorkbooksImpl)App.Workbooks).Books.Remove(this);
            // As Excel, the workbook it turns to is activated (WorkbookActivate); none is left active after the last.
            if (App.ActiveBook != this) return;
            App.ActiveBook = null;
            ((WorkbooksImpl)App.Workbooks).Books.LastOrDefault()?.Activate();
        }

        IEnumerator IEnumerable.GetEnumerator() => SheetList.GetEnumerator();
    }

    internal class SheetImpl : Worksheet
    {
        internal readonly BookImpl Book;
        internal readonly Dictionary<(int, int), object> CellValues = new Dictionary<(int, int), object>();
        private readonly NamesImpl _names;

        internal SheetImpl(BookImpl book, string name)
        {
            Book = book;
            Name = name;
            _names = new NamesImpl(book, this);
            Range = new WorksheetRange(this);
        }

        /// <summary>Renaming the sheet, as the user does on its tab; references to it follow.</summary>
        public string Name { get; set; }
        public object Parent => Book;
        public Names Names => _names;
        public XlSheetType Type => XlSheetType.xlWorksheet;
        public Application Application => Book.App;
        public WorksheetRange Range { get; }
        public Range Cells => new RangeImpl(this, 1, 1, 1048576, 16384);

        /// <summary>Cells hold values only, so there is nothing to recalculate.</summary>
        public void Calculate() { }

        public void Activate()
        {
            Book.ActiveSheet = this;
            if (Book.App.ActiveBook != Book) Book.Activate();
            Book.App.RaiseSheetActivate(this);
        }

        internal NameImpl FindName(string name) =>
            Book.BookNames.All.FirstOrDefault(n => n.Sheet == this && string.Equals(n.LocalName, name, StringComparison.OrdinalIgnoreCase));

        internal string QualifiedPrefix => (Regex.IsMatch(Name, @"^[A-Za-z_][\w\.]*$") ? Name : "'" + Name.Replace("'", "''") + "'") + "!";
    }

    internal class RangeImpl : Range, Areas
    {
        internal readonly SheetImpl Sheet;
        internal readonly int Row1, Col1, Row2, Col2;

        internal RangeImpl(SheetImpl sheet, int row1, int col1, int row2, int col2)
        {
            Sheet = sheet;
            Row1 = row1; Col1 = col1; Row2 = row2; Col2 = col2;
        }

        private int RowCount => Row2 - Row1 + 1;
        private int ColCount => Col2 - Col1 + 1;
        private bool IsSingle => RowCount == 1 && ColCount == 1;

        public virtual int Count => RowCount * ColCount;
        public int Row => Row1;
        public int Column => Col1;
        public Worksheet Worksheet => Sheet;
        public Range Cells => this;
        public Areas Areas => this;
        public Range Rows => new LineRange(this, RowCount);
        public Range Columns => new LineRange(this, ColCount);

        /// <summary>One cell gives its value; several give a 1-based 2-D array, as Excel does.</summary>
        public object Value
        {
            get
            {
                if (IsSingle) return Sheet.CellValues.TryGetValue((Row1, Col1), out var v) ? v : null;
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { RowCount, ColCount }, new[] { 1, 1 });
                for (var r = Row1; r <= Row2; r++)
                for (var c = Col1; c <= Col2; c++)
                    values[r - Row1 + 1, c - Col1 + 1] = Sheet.CellValues.TryGetValue((r, c), out var v) ? v : null;
                return values;
            }
            set
            {
                for (var r = Row1; r <= Row2; r++)
                for (var c = Col1; c <= Col2; c++)
                {
                    var v = value is object[,] array ? array[array.GetLowerBound(0) + r - Row1, array.GetLowerBound(1) + c - Col1] : value;
                    if (v == null || (v is string s && s.Length == 0)) Sheet.CellValues.Remove((r, c));
                    else Sheet.CellValues[(r, c)] = v is int i ? (double)i : v;
                }
                Sheet.Book.App.RaiseSheetChange(Sheet, this);
            }
        }

        public object Value2
        {
            get
            {
                var v = Value;
                return v is DateTime d ? d.ToOADate() : v;
            }
            set => Value = value;
        }

        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                var row = Convert.ToInt32(RowIndex);
                var col = ColumnIndex is System.Reflection.Missing || ColumnIndex == null ? 1 : Convert.ToInt32(ColumnIndex);
                return new RangeImpl(Sheet, Row1 + row - 1, Col1 + col - 1, Row1 + row - 1, Col1 + col - 1);
            }
        }

        Range Areas.this[int Index] => Index == 1 ? this : throw new ArgumentOutOfRangeException(nameof(Index));
        int Areas.Count => 1;

        public string Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            var rowAbs = !(RowAbsolute is bool rb) || rb;
            var colAbs = !(ColumnAbsolute is bool cb) || cb;
            string Cell(int r, int c) => ReferenceStyle == XlReferenceStyle.xlR1C1
                ? "R" + r + "C" + c
                : (colAbs ? "$" : "") + ApplicationClass.ColumnLetters(c) + (rowAbs ? "$" : "") + r;
            var text = IsSingle ? Cell(Row1, Col1) : Cell(Row1, Col1) + ":" + Cell(Row2, Col2);
            return External is bool ext && ext ? "[" + Sheet.Book.Name + "]" + Sheet.QualifiedPrefix + text : text;
        }

        public object Select()
        {
            Sheet.Book.App.SelectionRange = this;
            Sheet.Book.App.RaiseSelectionChange(Sheet, this);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            for (var r = Row1; r <= Row2; r++)
            for (var c = Col1; c <= Col2; c++)
                yield return new RangeImpl(Sheet, r, c, r, c);
        }
    }

    /// <summary>The Rows or Columns view of a range: only its count is read.</summary>
    internal class LineRange : RangeImpl
    {
        private readonly int _count;
        internal LineRange(RangeImpl source, int count) : base(source.Sheet, source.Row1, source.Col1, source.Row2, source.Col2) { _count = count; }
        public override int Count => _count;
    }

    internal class NamesImpl : Names
    {
        private readonly BookImpl _book;
        private readonly SheetImpl _sheet;
        internal readonly List<NameImpl> All;

        internal NamesImpl(BookImpl book, SheetImpl sheet)
        {
            _book = book;
            _sheet = sheet;
            All = sheet == null ? new List<NameImpl>() : book.BookNames.All;
        }

        private IEnumerable<NameImpl> Visible => _sheet == null ? All : All.Where(n => n.Sheet == _sheet);

        public int Count => Visible.Count();

        /// <summary>By 1-based position or by name (with or without the sheet prefix); an unknown one throws.</summary>
        public Name Item(object Index, object IndexLocal = null, object RefersTo = null)
        {
            if (Index is int i) return Visible.ElementAt(i - 1);
            var key = Convert.ToString(Index);
            // An unknown name raises IndexOutOfRangeException in this stub, while Excel's
            // Names.Item fails with a COMException.
            return Visible.FirstOrDefault(n => string.Equals(n.Name, key, StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(n.LocalName, key, StringComparison.OrdinalIgnoreCase))
                   ?? throw new IndexOutOfRangeException("Name not found: " + key);
        }

        public Name Add(object Name, object RefersTo, object Visible = null)
        {
            var local = Convert.ToString(Name);
            // Names that read as cell references, such as A1 or R1C1, pass this check, unlike
            // Excel, which refuses them.
            if (string.IsNullOrWhiteSpace(local) || !Regex.IsMatch(local, @"^[A-Za-z_\\][\w\.]*$"))
                throw new ArgumentException("The name that you entered is not valid.");
            var existing = this.Visible.FirstOrDefault(n => string.Equals(n.LocalName, local, StringComparison.OrdinalIgnoreCase));
            if (existing != null) All.Remove(existing);
            var name = new NameImpl(_book, _sheet, local) { RefersTo = RefersTo, Visible = !(Visible is bool v) || v };
            All.Add(name);
            return name;
        }

        public IEnumerator GetEnumerator() => Visible.ToList().GetEnumerator();
    }

    internal class NameImpl : Name
    {
        private readonly BookImpl _book;
        internal readonly SheetImpl Sheet;
        internal readonly string LocalName;
        private string _refersTo;
        private RangeImpl _range;

        internal NameImpl(BookImpl book, SheetImpl sheet, string localName)
        {
            _book = book;
            Sheet = sheet;
            LocalName = localName;
        }

        public string Name => Sheet == null ? LocalName : Sheet.QualifiedPrefix + LocalName;
        public bool Visible { get; set; }
        public Application Application => _book.App;

        /// <summary>
        /// A reference is kept as its cells, so it follows a renamed sheet; one without a sheet is
        /// tied to the active sheet, as in Excel.
        /// </summary>
        public object RefersTo
        {
            // Every reference comes back absolute and with its sheet prefix, even one set as
            // relative, unlike Excel, which keeps a relative reference relative to the active
            // cell.
            get => _range != null ? "=" + _range.Sheet.QualifiedPrefix + _range.Address(true, true, XlReferenceStyle.xlA1, false, null) : _refersTo;
            set
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                if (!text.StartsWith("=")) text = "=\"" + text.Replace("\"", "\"\"") + "\"";
                // Excel refuses a formula whose text constant ends before its closing quote (a lone quote inside it).
                if (Regex.IsMatch(text, "^=\"(?:[^\"]|\"\")*\"[^\"&+\\-*/^=<>,;)\\s]")) throw new ArgumentException("There's a problem with this formula.");
                _range = _book.App.ParseReference(text.Substring(1), _book.ActiveSheet ?? Sheet);
                _refersTo = text;
            }
        }

        public object RefersToR1C1
        {
            get
            {
                var range = _range ?? _book.App.Evaluate(_refersTo, Sheet) as RangeImpl;
                return range == null ? _refersTo : "=" + range.Sheet.QualifiedPrefix + range.Address(true, true, XlReferenceStyle.xlR1C1, false, null);
            }
        }

        public Range RefersToRange => _range ?? _book.App.Evaluate(_refersTo, Sheet) as Range
                                      ?? throw new System.Runtime.InteropServices.COMException("The name does not refer to a range.");

        public void Delete() => _book.BookNames.All.Remove(this);
    }
}
