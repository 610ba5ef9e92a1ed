// Stand-in for Aspose.Cells: a rectangular cell range (0-based bounds) and the area a formula argument refers to.
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class Range : IEnumerable<Cell>
    {
        public Worksheet Worksheet { get; }
        public int FirstRow { get; }
        public int FirstColumn { get; }
        public int RowCount { get; }
        public int ColumnCount { get; }
        internal string NameValue;
        internal Range(Worksheet ws, int firstRow, int firstColumn, int rowCount, int columnCount)
        {
            Worksheet = ws; FirstRow = firstRow; FirstColumn = firstColumn; RowCount = rowCount; ColumnCount = columnCount;
        }
        internal IXLRange X => Worksheet.X.Range(FirstRow + 1, FirstColumn + 1, FirstRow + RowCount, FirstColumn + ColumnCount);

        public string Address => CellsHelper.CellIndexToName(FirstRow, FirstColumn) + (RowCount == 1 && ColumnCount == 1 ? "" : ":" + CellsHelper.CellIndexToName(FirstRow + RowCount - 1, FirstColumn + ColumnCount - 1));
        public string RefersTo => "=" + Quote(Worksheet.Name) + "!" + Absolute();
        internal static string Quote(string sheet) => "'" + sheet.Replace("'", "''") + "'";
        private string Absolute() => "$" + CellsHelper.ColumnIndexToName(FirstColumn) + "$" + (FirstRow + 1) +
            (RowCount == 1 && ColumnCount == 1 ? "" : ":$" + CellsHelper.ColumnIndexToName(FirstColumn + ColumnCount - 1) + "$" + (FirstRow + RowCount));

        /// <summary>Setting a name defines it in the workbook for this range (a "Sheet!Name" text scopes it to that sheet).</summary>
        public string Name
        {
            get => NameValue;
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                var names = Worksheet.Workbook.X.DefinedNames;
                string local = value;
                int bang = value.IndexOf('!');
                if (bang > 0)
                {
                    local = value.Substring(bang + 1);
                    var scope = Worksheet.Workbook.Worksheets[value.Substring(0, bang).Trim('\'')];
                    if (scope != null) names = scope.X.DefinedNames;
                }
                if (names.Contains(local)) names.Delete(local);
                names.Add(local, Quote(Worksheet.Name) + "!" + Absolute());
                NameValue = value;
            }
        }

        public Cell this[int rowOffset, int columnOffset] => Worksheet.Cells[FirstRow + rowOffset, FirstColumn + columnOffset];
        /// <summary>
        /// This always returns a cell, even where none was ever set, whereas Aspose.Cells returns
        /// null for a cell that does not exist yet.
        /// </summary>
        public Cell GetCellOrNull(int rowOffset, int columnOffset) => this[rowOffset, columnOffset];

        /// <summary>One cell gives its value; a block gives a two-dimensional array.</summary>
        public object Value
        {
            get
            {
                if (RowCount == 1 && ColumnCount == 1) return this[0, 0].Value;
                var a = new object[RowCount, ColumnCount];
                for (int r = 0; r < RowCount; r++) for (int c = 0; c < ColumnCount; c++) a[r, c] = this[r, c].Value;
                return a;
            }
            set
            {
                if (value is object[,] a)
                {
                    for (int r = 0; r < Math.Min(RowCount, a.GetLength(0)); r++)
                        for (int c = 0; c < Math.Min(ColumnCount, a.GetLength(1)); c++) this[r, c].PutValue(a[r, c]);
                }
                else foreach (var cell in this.ToList()) cell.PutValue(value);
            }
        }

        public string Formula { get => this[0, 0].Formula; set { foreach (var cell in AllCells()) cell.Formula = value; } }

        internal IEnumerable<Cell> AllCells()
        {
            for (int r = 0; r < RowCount; r++) for (int c = 0; c < ColumnCount; c++) yield return this[r, c];
        }

        public void Merge() => X.Merge();
        public void UnMerge() => X.Unmerge();
        public void SetStyle(Style style) => style?.ApplyTo(X.Style, null);
        public void ApplyStyle(Style style, StyleFlag flag) => style?.ApplyTo(X.Style, flag);
        public void SetOutlineBorders(CellBorderType borderStyle, System.Drawing.Color borderColor)
        {
            var b = X.Style.Border;
            b.OutsideBorder = Style.ToXL(borderStyle);
            b.OutsideBorderColor = XLColor.FromColor(borderColor);
        }
        public void SetOutlineBorder(BorderType borderEdge, CellBorderType borderStyle, System.Drawing.Color borderColor)
        {
            var s = new Style();
            s.Borders[borderEdge].LineStyle = borderStyle; s.Borders[borderEdge].Color = borderColor;
            var flag = new StyleFlag();
            switch (borderEdge)
            {
                case BorderType.TopBorder: s.ApplyTo(X.FirstRow().Style, new StyleFlag { TopBorder = true }); break;
                case BorderType.BottomBorder: s.ApplyTo(X.LastRow().Style, new StyleFlag { BottomBorder = true }); break;
                case BorderType.LeftBorder: s.ApplyTo(X.FirstColumn().Style, new StyleFlag { LeftBorder = true }); break;
                case BorderType.RightBorder: s.ApplyTo(X.LastColumn().Style, new StyleFlag { RightBorder = true }); break;
            }
        }

        public void ClearContents() => X.Clear(XLClearOptions.Contents);

        public void Copy(Range source) => Copy(source, new PasteOptions { PasteType = PasteType.All });
        public void Copy(Range source, PasteOptions options)
        {
            // Only Formats and Values are handled as such. Every other paste type, such as
            // ColumnWidths or Comments, copies the whole range with values, formulas and styles,
            // while Aspose.Cells copies just what that type names.
            if (options?.PasteType == PasteType.Formats) { CopyStyle(source); return; }
            if (options?.PasteType == PasteType.Values) { CopyValue(source); return; }
            source.X.CopyTo(Worksheet.X.Cell(FirstRow + 1, FirstColumn + 1));
            foreach (var c in source.AllCells())
                if (c.Worksheet.Results.TryGetValue(c.Key, out var v)) Worksheet.Results[Worksheet.KeyOf(FirstRow + c.Row - source.FirstRow, FirstColumn + c.Column - source.FirstColumn)] = v;
        }
        public void CopyValue(Range source)
        {
            for (int r = 0; r < source.RowCount; r++) for (int c = 0; c < source.ColumnCount; c++) this[r, c].PutValue(source[r, c].Value);
        }
        public void CopyStyle(Range source)
        {
            for (int r = 0; r < source.RowCount; r++) for (int c = 0; c < source.ColumnCount; c++) this[r, c].X.Style = source[r, c].X.Style;
        }

        public bool IsIntersect(Range other) => other.Worksheet == Worksheet && other.FirstRow < FirstRow + RowCount && FirstRow < other.FirstRow + other.RowCount
            && other.FirstColumn < FirstColumn + ColumnCount && FirstColumn < other.FirstColumn + other.ColumnCount;
        public Range Intersect(Range range)
        {
            if (!IsIntersect(range)) return null;
            int r1 = Math.Max(FirstRow, range.FirstRow), c1 = Math.Max(FirstColumn, range.FirstColumn);
            int r2 = Math.Min(FirstRow + RowCount, range.FirstRow + range.RowCount), c2 = Math.Min(FirstColumn + ColumnCount, range.FirstColumn + range.ColumnCount);
            return new Range(Worksheet, r1, c1, r2 - r1, c2 - c1);
        }
        public override string ToString() => $"Aspose.Cells.Range [ {Quote(Worksheet.Name)}!{Address} ]";

        /// <summary>Cells that hold a value or a formula, row by row.</summary>
        public IEnumerator<Cell> GetEnumerator()
        {
            var used = X.CellsUsed(XLCellsUsedOptions.Contents).Select(c => Worksheet.Cells[c.Address.RowNumber - 1, c.Address.ColumnNumber - 1]).ToList();
            return used.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum PasteType { All, AllExceptBorders, ColumnWidths, Comments, Formats, Formulas, FormulasAndNumberFormats, Validation, Values, ValuesAndFormats, ValuesAndNumberFormats, Default }
    public class PasteOptions
    {
        public PasteType PasteType { get; set; }
    }

    public class CopyOptions
    {
        public bool CopyNames { get; set; }
        public bool ReferToDestinationSheet { get; set; }
        public bool KeepMacros { get; set; }
        public bool ExtendToAdjacentRange { get; set; }
        public bool CopyInvalidFormulasAsValues { get; set; }
    }

    /// <summary>The area that a reference argument of a formula points at.</summary>
    public class ReferredArea
    {
        internal Worksheet Sheet;
        public string SheetName { get; internal set; }
        public int StartRow { get; internal set; }
        public int StartColumn { get; internal set; }
        public int EndRow { get; internal set; }
        public int EndColumn { get; internal set; }
        public bool IsArea => StartRow != EndRow || StartColumn != EndColumn;

        internal ReferredArea(Worksheet sheet, int r1, int c1, int r2, int c2)
        {
            Sheet = sheet; SheetName = sheet?.Name; StartRow = r1; StartColumn = c1; EndRow = r2; EndColumn = c2;
        }
        internal ReferredArea(Range r) : this(r.Worksheet, r.FirstRow, r.FirstColumn, r.FirstRow + r.RowCount - 1, r.FirstColumn + r.ColumnCount - 1) { }

        public object GetValue(int rowOffset, int colOffset) => Sheet?.Cells[StartRow + rowOffset, StartColumn + colOffset].Value;

        public override string ToString() => Range.Quote(SheetName ?? "") + "!" + CellsHelper.CellIndexToName(StartRow, StartColumn) + (StartRow != EndRow || StartColumn != EndColumn ? ":" + CellsHelper.CellIndexToName(EndRow, EndColumn) : "");
    }
}
