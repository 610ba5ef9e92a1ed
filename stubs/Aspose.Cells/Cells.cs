// Stand-in for Aspose.Cells: cells, cell ranges, rows and columns (0-based, as the callers use them),
// held by the ClosedXML worksheet; formula results live beside them until the workbook is saved.
using System.Data;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum CellValueType { IsBool, IsDateTime, IsError, IsNull, IsNumeric, IsString, IsUnknown }

    public class Cells : IEnumerable<Cell>
    {
        internal readonly Worksheet Sheet;
        internal Cells(Worksheet sheet) { Sheet = sheet; }
        private IXLWorksheet X => Sheet.X;

        public Cell this[int row, int column] => new Cell(Sheet, row, column);
        public Cell this[string name] { get { CellsHelper.CellNameToIndex(name, out var r, out var c); return new Cell(Sheet, r, c); } }
        public Cell GetCell(int row, int column) => this[row, column];

        public int MaxDataRow => (X.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0) - 1;
        public int MaxDataColumn => (X.LastColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0) - 1;
        public int MinDataRow => (X.FirstRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0) - 1;
        public int MinDataColumn => (X.FirstColumnUsed(XLCellsUsedOptions.Contents)?.ColumnNumber() ?? 0) - 1;
        public int MaxRow => (X.LastRowUsed(XLCellsUsedOptions.All)?.RowNumber() ?? 0) - 1;
        public Cell LastCell => MaxRow < 0 ? null : this[MaxRow, (X.LastColumnUsed(XLCellsUsedOptions.All)?.ColumnNumber() ?? 1) - 1];
        /// <summary>
        /// Counts only cells with contents; Aspose's Count is the number of instantiated cell
        /// objects, which can include cells that hold only a style.
        /// </summary>
        public int Count => X.CellsUsed(XLCellsUsedOptions.Contents).Count();
        public RowCollection Rows => new RowCollection(Sheet);
        public ColumnCollection Columns => new ColumnCollection(Sheet);

        public Range CreateRange(int firstRow, int firstColumn, int totalRows, int totalColumns) => new Range(Sheet, firstRow, firstColumn, totalRows, totalColumns);
        public Range CreateRange(string address)
        {
            if (!CellsHelper.TryParseArea(address, out var r1, out var c1, out var r2, out var c2))
                throw new CellsException(ExceptionType.InvalidData, $"Invalid range '{address}'");
            return new Range(Sheet, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
        }
        public Range CreateRange(string upperLeft, string lowerRight) => CreateRange(upperLeft + ":" + lowerRight);

        public void Merge(int firstRow, int firstColumn, int totalRows, int totalColumns) => new Range(Sheet, firstRow, firstColumn, totalRows, totalColumns).Merge();

        public void InsertRow(int rowIndex) => InsertRows(rowIndex, 1);
        public void InsertRows(int rowIndex, int totalRows) => InsertRows(rowIndex, totalRows, true);
        /// <summary>
        /// The updateReference argument is ignored here and in DeleteRows, InsertColumns and
        /// DeleteColumns, so the shift is the same whatever its value, while Aspose uses it to
        /// decide whether references in other worksheets are updated.
        /// </summary>
        public void InsertRows(int rowIndex, int totalRows, bool updateReference)
        {
            if (totalRows <= 0) return;
            Sheet.ShiftResults(rowIndex, totalRows, true);
            X.Row(rowIndex + 1).InsertRowsAbove(totalRows);
        }
        public bool DeleteRows(int rowIndex, int totalRows) => DeleteRows(rowIndex, totalRows, true);
        public bool DeleteRows(int rowIndex, int totalRows, bool updateReference)
        {
            if (totalRows <= 0) return true;
            X.Rows(rowIndex + 1, rowIndex + totalRows).Delete();
            Sheet.ShiftResults(rowIndex, -totalRows, true);
            return true;
        }
        public void InsertColumns(int columnIndex, int totalColumns) => InsertColumns(columnIndex, totalColumns, true);
        public void InsertColumns(int columnIndex, int totalColumns, bool updateReference)
        {
            if (totalColumns <= 0) return;
            Sheet.ShiftResults(columnIndex, totalColumns, false);
            X.Column(columnIndex + 1).InsertColumnsBefore(totalColumns);
        }
        public void DeleteColumn(int columnIndex) => DeleteColumns(columnIndex, 1, true);
        public void DeleteColumn(int columnIndex, bool updateReference) => DeleteColumns(columnIndex, 1, updateReference);
        public void DeleteColumns(int columnIndex, int totalColumns, bool updateReference)
        {
            if (totalColumns <= 0) return;
            X.Columns(columnIndex + 1, columnIndex + totalColumns).Delete();
            Sheet.ShiftResults(columnIndex, -totalColumns, false);
        }

        public void CopyRow(Cells source, int sourceRowIndex, int destinationRowIndex) => CopyRows(source, sourceRowIndex, destinationRowIndex, 1);
        public void CopyRows(Cells source, int sourceRowIndex, int destinationRowIndex, int rowNumber)
        {
            var src = source.X.Range(sourceRowIndex + 1, 1, sourceRowIndex + rowNumber, XLHelper.MaxColumnNumber);
            src.CopyTo(X.Cell(destinationRowIndex + 1, 1));
            for (int i = 0; i < rowNumber; i++)
                if (source.X.Row(sourceRowIndex + 1 + i).Height is var h) X.Row(destinationRowIndex + 1 + i).Height = h;
        }
        public void CopyColumn(Cells source, int sourceColumnIndex, int destinationColumnIndex) => CopyColumns(source, sourceColumnIndex, destinationColumnIndex, 1);
        public void CopyColumns(Cells source, int sourceColumnIndex, int destinationColumnIndex, int columnNumber)
        {
            var src = source.X.Range(1, sourceColumnIndex + 1, XLHelper.MaxRowNumber, sourceColumnIndex + columnNumber);
            src.CopyTo(X.Cell(1, destinationColumnIndex + 1));
            for (int i = 0; i < columnNumber; i++) X.Column(destinationColumnIndex + 1 + i).Width = source.X.Column(sourceColumnIndex + 1 + i).Width;
        }

        public double GetColumnWidth(int column) => X.Column(column + 1).Width;
        /// <summary>
        /// A fixed conversion of 7 pixels per width unit plus 5, so width 8.43 gives 64; Aspose
        /// derives the pixel width from the workbook's standard font, so other fonts give other
        /// numbers there.
        /// </summary>
        public int GetColumnWidthPixel(int column) => (int)Math.Round(X.Column(column + 1).Width * 7 + 5);
        public void SetColumnWidth(int column, double width) => X.Column(column + 1).Width = width;
        public double GetRowHeight(int row) => X.Row(row + 1).Height;
        public int GetRowHeightPixel(int row) => (int)Math.Round(X.Row(row + 1).Height * 96 / 72);
        public void HideRow(int row) => X.Row(row + 1).Hide();
        public void UnhideRow(int row, double height) { X.Row(row + 1).Unhide(); if (height > 0) X.Row(row + 1).Height = height; }
        public void HideColumn(int column) => X.Column(column + 1).Hide();
        public void UnhideColumn(int column, double width) { X.Column(column + 1).Unhide(); if (width > 0) X.Column(column + 1).Width = width; }

        public void ImportArray(object[] array, int firstRow, int firstColumn, bool isVertical)
        {
            for (int i = 0; i < array.Length; i++)
                (isVertical ? this[firstRow + i, firstColumn] : this[firstRow, firstColumn + i]).PutValue(array[i]);
        }
        public void ImportArray(string[] array, int firstRow, int firstColumn, bool isVertical) => ImportArray(array.Cast<object>().ToArray(), firstRow, firstColumn, isVertical);
        public void ImportArray(object[,] array, int firstRow, int firstColumn)
        {
            for (int r = 0; r < array.GetLength(0); r++)
                for (int c = 0; c < array.GetLength(1); c++) this[firstRow + r, firstColumn + c].PutValue(array[r, c]);
        }
        public int ImportDataTable(DataTable table, bool isFieldNameShown, int firstRow, int firstColumn) =>
            ImportData(table, firstRow, firstColumn, new ImportTableOptions { IsFieldNameShown = isFieldNameShown });
        public int ImportData(DataTable table, int firstRow, int firstColumn, ImportTableOptions options)
        {
            int row = firstRow;
            if (options?.IsFieldNameShown ?? true)
            {
                for (int c = 0; c < table.Columns.Count; c++) this[row, firstColumn + c].PutValue(table.Columns[c].ColumnName);
                row++;
            }
            if (options?.InsertRows == true && table.Rows.Count > 1) InsertRows(row + 1, table.Rows.Count - 1);
            foreach (DataRow dr in table.Rows)
            {
                for (int c = 0; c < table.Columns.Count; c++)
                    if (dr[c] is string text && (options?.ConvertNumericData ?? true)) this[row, firstColumn + c].PutValue(text, true);
                    else this[row, firstColumn + c].PutValue(dr[c] == DBNull.Value ? null : dr[c]);
                row++;
            }
            return table.Rows.Count;
        }
        public object[,] ExportArray(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            var result = new object[Math.Max(0, totalRows), Math.Max(0, totalColumns)];
            for (int r = 0; r < totalRows; r++)
                for (int c = 0; c < totalColumns; c++) result[r, c] = this[firstRow + r, firstColumn + c].Value;
            return result;
        }
        public DataTable ExportDataTable(int firstRow, int firstColumn, int totalRows, int totalColumns, bool exportColumnName) =>
            ExportDataTable(firstRow, firstColumn, totalRows, totalColumns, new ExportTableOptions { ExportColumnName = exportColumnName });
        public DataTable ExportDataTable(int firstRow, int firstColumn, int totalRows, int totalColumns, ExportTableOptions options)
        {
            var table = new DataTable();
            int start = firstRow;
            for (int c = 0; c < totalColumns; c++)
            {
                string name = options?.ExportColumnName == true ? this[firstRow, firstColumn + c].StringValue : "Column" + (c + 1);
                if (string.IsNullOrEmpty(name) || table.Columns.Contains(name)) name = "Column" + (c + 1);
                table.Columns.Add(name, typeof(object));
            }
            if (options?.ExportColumnName == true) { start++; totalRows--; }
            for (int r = 0; r < totalRows; r++)
                table.Rows.Add(Enumerable.Range(0, totalColumns).Select(c => this[start + r, firstColumn + c].Value).ToArray());
            return table;
        }

        public IEnumerator<Cell> GetEnumerator() =>
            X.CellsUsed(XLCellsUsedOptions.Contents).Select(c => new Cell(Sheet, c.Address.RowNumber - 1, c.Address.ColumnNumber - 1)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ImportTableOptions
    {
        public bool IsFieldNameShown { get; set; } = true;
        public bool InsertRows { get; set; }
        public bool ConvertNumericData { get; set; } = true;
    }

    public class ExportTableOptions
    {
        public bool ExportColumnName { get; set; }
    }

    public class Cell
    {
        public Worksheet Worksheet { get; }
        public int Row { get; }
        public int Column { get; }
        internal Cell(Worksheet sheet, int row, int column) { Worksheet = sheet; Row = row; Column = column; }
        internal IXLCell X => Worksheet.X.Cell(Row + 1, Column + 1);
        internal long Key => Worksheet.KeyOf(Row, Column);

        public string Name => CellsHelper.CellIndexToName(Row, Column);
        public bool IsFormula => X.HasFormula;
        public bool IsSharedFormula => X.HasFormula && X.FormulaReference != null && !X.HasArrayFormula;
        public bool IsMerged => X.IsMerged();
        public bool IsNumericValue => Type == CellValueType.IsNumeric || Type == CellValueType.IsDateTime;

        public string Formula
        {
            get => X.HasFormula ? "=" + X.FormulaA1 : null;
            set => SetFormula(value, null, null);
        }

        /// <summary>
        /// The options argument is ignored and the text is stored without a check; Aspose parses
        /// the formula as the options direct and throws on one it cannot parse.
        /// </summary>
        public void SetFormula(string formula, FormulaParseOptions options, object value)
        {
            Worksheet.Results.Remove(Key);
            if (string.IsNullOrEmpty(formula)) { X.Clear(XLClearOptions.Contents); return; }
            X.FormulaA1 = formula.StartsWith("=") ? formula.Substring(1) : formula;
            if (value != null) Worksheet.Results[Key] = value;
        }
        public void SetSharedFormula(string formula, int rowNumber, int columnNumber)
        {
            for (int r = 0; r < rowNumber; r++)
                for (int c = 0; c < columnNumber; c++) Worksheet.Cells[Row + r, Column + c].Formula = Evaluator.ShiftFormula(formula, r, c);
        }

        public object Value
        {
            get
            {
                if (X.HasFormula) return Worksheet.Results.TryGetValue(Key, out var v) ? v : Values.FromXL(X.CachedValue);
                return Values.FromXL(X.Value);
            }
            set => PutValue(value);
        }

        public void PutValue(object value)
        {
            Worksheet.Results.Remove(Key);
            var x = X;
            if (x.HasFormula) x.FormulaA1 = null;
            x.Value = Values.ToXL(value);
        }
        /// <summary>
        /// Only text that parses as an invariant-culture number is converted; Aspose with
        /// isConverted also turns date and time text into date values.
        /// </summary>
        public void PutValue(string value, bool isConverted)
        {
            if (isConverted && value != null && double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d)) PutValue(d);
            else PutValue(value);
        }

        public CellValueType Type => Values.TypeOf(Value);
        public string StringValue => Values.Text(Value, X.Style.NumberFormat.Format, X.Style.NumberFormat.NumberFormatId);
        public string DisplayStringValue => StringValue;
        public double DoubleValue => Values.ToDouble(Value);
        public int IntValue => (int)DoubleValue;
        public bool BoolValue => Value is bool b ? b : DoubleValue != 0;

        public Style GetStyle() => Style.From(X.Style);
        /// <summary>
        /// Both overloads return the cell's own style; Aspose's display style also reflects
        /// conditional formatting and, with includeMergedBorders, the borders of the merged range.
        /// </summary>
        public Style GetDisplayStyle() => GetStyle();
        public Style GetDisplayStyle(bool includeMergedBorders) => GetStyle();
        public void SetStyle(Style style) => style?.ApplyTo(X.Style, null);
        public void SetStyle(Style style, StyleFlag flag) => style?.ApplyTo(X.Style, flag);

        public Range GetMergedRange()
        {
            var m = X.MergedRange();
            if (m == null) return null;
            var a = CellArea.Of(m);
            return new Range(Worksheet, a.StartRow, a.StartColumn, a.EndRow - a.StartRow + 1, a.EndColumn - a.StartColumn + 1);
        }
        /// <summary>Cells whose formulas refer to this cell (directly; isAll looks in every sheet, else this sheet only).</summary>
        public Cell[] GetDependents(bool isAll) =>
            Worksheet.Workbook.Worksheets.Where(ws => isAll || ws == Worksheet).SelectMany(ws => ws.Cells.Where(c => c.IsFormula))
                .Where(c => Evaluator.References(c).Any(a => a.Sheet == Worksheet && Row >= a.StartRow && Row <= a.EndRow && Column >= a.StartColumn && Column <= a.EndColumn)).ToArray();
        public override bool Equals(object obj) => obj is Cell c && c.Worksheet == Worksheet && c.Row == Row && c.Column == Column;
        public override int GetHashCode() => HashCode.Combine(Worksheet, Row, Column);
        public void Copy(Cell source) { source.X.CopyTo(X); if (source.Worksheet.Results.TryGetValue(source.Key, out var v)) Worksheet.Results[Key] = v; }
        public override string ToString() => $"Aspose.Cells.Cell [ {Name}; {Type}; {StringValue} ]";
    }

    public class FormulaParseOptions
    {
        public bool CheckAddIn { get; set; } = true;
        public bool Parse { get; set; } = true;
    }

    public class Row
    {
        private readonly Worksheet _ws;
        public int Index { get; }
        internal Row(Worksheet ws, int index) { _ws = ws; Index = index; }
        private IXLRow X => _ws.X.Row(Index + 1);
        public bool IsHidden { get => X.IsHidden; set { if (value) X.Hide(); else X.Unhide(); } }
        public bool IsCollapsed { get => X.IsHidden && X.OutlineLevel > 0; set { if (value) X.Collapse(); else X.Expand(); } }
        public double Height { get => X.Height; set => X.Height = value; }
        public bool IsBlank => X.IsEmpty();
        public int FirstCell => (X.FirstCellUsed()?.Address.ColumnNumber ?? 0) - 1;
        public int LastCell => (X.LastCellUsed()?.Address.ColumnNumber ?? 0) - 1;
        public Cell GetCellOrNull(int column) => X.Cell(column + 1).IsEmpty() ? null : _ws.Cells[Index, column];
        public Cell this[int column] => _ws.Cells[Index, column];
        public Style GetStyle() => Style.From(X.Style);
        public void SetStyle(Style style) => style.ApplyTo(X.Style, null);
        public void ApplyStyle(Style style, StyleFlag flag) => style.ApplyTo(X.Style, flag);
    }

    public class RowCollection : IEnumerable<Row>
    {
        private readonly Worksheet _ws;
        internal RowCollection(Worksheet ws) => _ws = ws;
        public Row this[int index] => new Row(_ws, index);
        public int Count => _ws.X.RowsUsed().Count();
        public IEnumerator<Row> GetEnumerator() => _ws.X.RowsUsed().Select(r => new Row(_ws, r.RowNumber() - 1)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Column
    {
        private readonly Worksheet _ws;
        public int Index { get; }
        internal Column(Worksheet ws, int index) { _ws = ws; Index = index; }
        private IXLColumn X => _ws.X.Column(Index + 1);
        public bool IsHidden { get => X.IsHidden; set { if (value) X.Hide(); else X.Unhide(); } }
        public bool IsCollapsed { get => X.IsHidden && X.OutlineLevel > 0; set { if (value) X.Collapse(); else X.Expand(); } }
        public double Width { get => X.Width; set => X.Width = value; }
        public Style GetStyle() => Style.From(X.Style);
        public void SetStyle(Style style) => style.ApplyTo(X.Style, null);
        public void ApplyStyle(Style style, StyleFlag flag) => style.ApplyTo(X.Style, flag);
    }

    public class ColumnCollection : IEnumerable<Column>
    {
        private readonly Worksheet _ws;
        internal ColumnCollection(Worksheet ws) => _ws = ws;
        public Column this[int index] => new Column(_ws, index);
        public int Count => _ws.X.ColumnsUsed().Count();
        public IEnumerator<Column> GetEnumerator() => _ws.X.ColumnsUsed().Select(c => new Column(_ws, c.ColumnNumber() - 1)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct CellArea
    {
        public int StartRow, StartColumn, EndRow, EndColumn;
        public static CellArea CreateCellArea(int startRow, int startColumn, int endRow, int endColumn) =>
            new CellArea { StartRow = startRow, StartColumn = startColumn, EndRow = endRow, EndColumn = endColumn };
        internal static CellArea Of(IXLRangeBase r) => CreateCellArea(r.RangeAddress.FirstAddress.RowNumber - 1, r.RangeAddress.FirstAddress.ColumnNumber - 1,
            r.RangeAddress.LastAddress.RowNumber - 1, r.RangeAddress.LastAddress.ColumnNumber - 1);
        public override string ToString() => CellsHelper.CellIndexToName(StartRow, StartColumn) + ":" + CellsHelper.CellIndexToName(EndRow, EndColumn);
    }

    public enum ExceptionType { InvalidData, FileFormat, Formula, Limitation, InvalidOperator, IO, License }
    public class CellsException : Exception
    {
        public ExceptionType Code { get; }
        public CellsException(ExceptionType code, string message) : base(message) => Code = code;
    }

    public static class CellsHelper
    {
        public static string ColumnIndexToName(int column)
        {
            string s = "";
            for (int c = column + 1; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }
        public static int ColumnNameToIndex(string name)
        {
            int c = 0;
            foreach (var ch in name.ToUpperInvariant()) c = c * 26 + (ch - 'A' + 1);
            return c - 1;
        }
        public static string CellIndexToName(int row, int column) => ColumnIndexToName(column) + (row + 1);
        public static void CellNameToIndex(string cellName, out int row, out int column)
        {
            if (!TryParseCell(cellName, out row, out column)) throw new CellsException(ExceptionType.InvalidData, $"Invalid cell name '{cellName}'");
        }
        public static string RowIndexToName(int row) => (row + 1).ToString();

        internal static bool TryParseCell(string name, out int row, out int column)
        {
            row = column = -1;
            if (string.IsNullOrEmpty(name)) return false;
            var m = System.Text.RegularExpressions.Regex.Match(name.Trim(), @"^\$?([A-Za-z]{1,3})\$?(\d{1,7})$");
            if (!m.Success) return false;
            column = ColumnNameToIndex(m.Groups[1].Value);
            row = int.Parse(m.Groups[2].Value) - 1;
            return row >= 0;
        }

        /// <summary>Parses "A1", "A1:B2", "A:C" or "1:3" (no sheet part) into 0-based bounds.</summary>
        internal static bool TryParseArea(string address, out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = r2 = c2 = -1;
            if (string.IsNullOrEmpty(address)) return false;
            int bang = address.LastIndexOf('!');
            if (bang >= 0) address = address.Substring(bang + 1);
            var parts = address.Split(':');
            if (parts.Length == 1) { if (!TryParseCell(parts[0], out r1, out c1)) return false; r2 = r1; c2 = c1; return true; }
            if (parts.Length != 2) return false;
            if (TryParseCell(parts[0], out r1, out c1) && TryParseCell(parts[1], out r2, out c2)) return Order(ref r1, ref c1, ref r2, ref c2);
            var a = parts[0].Replace("$", ""); var b = parts[1].Replace("$", "");
            if (a.All(char.IsLetter) && b.All(char.IsLetter)) { r1 = 0; r2 = 1048575; c1 = ColumnNameToIndex(a); c2 = ColumnNameToIndex(b); return Order(ref r1, ref c1, ref r2, ref c2); }
            if (a.All(char.IsDigit) && b.All(char.IsDigit) && a.Length > 0 && b.Length > 0) { c1 = 0; c2 = 16383; r1 = int.Parse(a) - 1; r2 = int.Parse(b) - 1; return Order(ref r1, ref c1, ref r2, ref c2); }
            return false;
        }

        private static bool Order(ref int r1, ref int c1, ref int r2, ref int c2)
        {
            if (r1 > r2) (r1, r2) = (r2, r1);
            if (c1 > c2) (c1, c2) = (c2, c1);
            return true;
        }
    }
}
