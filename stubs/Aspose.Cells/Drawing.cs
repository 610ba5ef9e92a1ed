// Stand-in for Aspose.Cells: pictures (ClosedXML keeps them), and the shapes, text boxes, charts, pivot tables,
// list objects and web extensions as far as the callers touch them. ClosedXML keeps no charts or text boxes:
// those collections hold what the calling code adds, and loaded files bring none.
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace Aspose.Cells.Drawing
{
    public enum ImageType { Unknown, Bmp, Gif, Jpeg, Png, Tiff, Svg, Emf, Wmf, Icon, OfficeCompatibleEmf }

    public class Picture
    {
        internal readonly IXLPicture X;
        internal Picture(IXLPicture x) { X = x; }
        public string Name { get => X.Name; set => X.Name = value; }
        public int Width { get => X.Width; set => X.Width = value; }
        public int Height { get => X.Height; set => X.Height = value; }
        /// <summary>
        /// WidthScale and HeightScale are only stored numbers here. Setting them does not resize
        /// the picture, and changing Width or Height leaves them at 100. In Aspose.Cells they are
        /// percentages of the picture's original size.
        /// </summary>
        public int WidthScale { get; set; } = 100;
        public int HeightScale { get; set; } = 100;
        public int UpperLeftRow => X.TopLeftCell.Address.RowNumber - 1;
        public int UpperLeftColumn => X.TopLeftCell.Address.ColumnNumber - 1;
        public int TopToCorner => X.Top + (int)Enumerable.Range(1, UpperLeftRow).Sum(r => X.Worksheet.Row(r).Height * 96 / 72);
        public int LeftToCorner => X.Left + (int)Enumerable.Range(1, UpperLeftColumn).Sum(c => X.Worksheet.Column(c).Width * 7 + 5);
        /// <summary>Writes the picture's own image bytes (no re-encoding or scaling).</summary>
        public bool ToImage(Stream stream, Rendering.ImageOrPrintOptions options) { X.ImageStream.Position = 0; X.ImageStream.CopyTo(stream); return true; }
    }

    public class PictureCollection : IEnumerable<Picture>
    {
        private readonly Worksheet _ws;
        internal PictureCollection(Worksheet ws) => _ws = ws;
        public int Count => _ws.X.Pictures.Count;
        public Picture this[int index] => this.ElementAt(index);
        public int Add(int upperLeftRow, int upperLeftColumn, Stream stream)
        {
            _ws.X.AddPicture(stream).MoveTo(_ws.X.Cell(upperLeftRow + 1, upperLeftColumn + 1));
            return Count - 1;
        }
        public IEnumerator<Picture> GetEnumerator() => _ws.X.Pictures.Select(p => new Picture(p)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Shape
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// WidthPt and HeightPt return the same number as Width and Height, with no conversion. In
        /// Aspose.Cells, Width is in pixels and WidthPt is in points.
        /// </summary>
        public int WidthPt { get => Width; set => Width = value; }
        public int HeightPt { get => Height; set => Height = value; }
        public int WidthScale { get; set; } = 100;
        public int HeightScale { get; set; } = 100;
        public int TopToCorner { get; set; }
        public int LeftToCorner { get; set; }
        /// <summary>
        /// This method has an empty body, so the shape does not move. In Aspose.Cells it moves the
        /// shape to the given corner.
        /// </summary>
        public void AlignTopRightCorner(int topRow, int rightColumn) { }
    }

    public class CommentShape : Shape { }

    public class ShapeCollection : List<Shape>
    {
        public Shape this[string name] => Find(s => s.Name == name);
    }

    public class TextBox : Shape
    {
        public Texts.TextBody TextBody { get; } = new Texts.TextBody();
        public Font Font { get; } = new Font();
    }

    public class TextBoxCollection : List<TextBox>
    {
        public TextBox this[string name] => Find(t => t.Name == name);
    }

    public class FontSetting
    {
        public int StartIndex { get; set; }
        public int Length { get; set; }
        public Font Font { get; } = new Font();
        public TextOptions TextOptions { get; } = new TextOptions();
    }

    public class TextOptions : Font { }
}

namespace Aspose.Cells.Drawing.Texts
{
    public enum BulletType { None, Symbol, Numbered, Picture }
    public enum TextAlignmentType { General, Left, Center, Right, Justify, Distributed }

    public class Bullet { public BulletType Type { get; set; } }

    public class TextParagraph : FontSetting
    {
        public Bullet Bullet { get; } = new Bullet();
        public TextAlignmentType AlignmentType { get; set; }
        public double FirstLineIndent { get; set; }
        public double LeftMargin { get; set; }
        public double RightMargin { get; set; }
    }

    public class TextParagraphCollection : List<TextParagraph> { public TextParagraphCollection(IEnumerable<TextParagraph> items) : base(items) { } }

    /// <summary>The runs of a text box: paragraphs followed by their font settings.</summary>
    public class TextBody : List<FontSetting>
    {
        public string Text { get; set; } = "";
        public TextParagraphCollection TextParagraphs => new TextParagraphCollection(this.OfType<TextParagraph>());
    }
}

namespace Aspose.Cells.Charts
{
    public class Chart
    {
        public string Name { get; set; }
        public string PivotSource { get; set; }
        public Drawing.Shape ChartObject { get; } = new Drawing.Shape();
        /// <summary>
        /// This method has an empty body, so the chart's data is not refreshed from its pivot
        /// source, unlike Aspose.Cells.
        /// </summary>
        public void RefreshPivotData() { }
        /// <summary>A chart renderer is not part of this stand-in: the image is the plain placeholder of Rendering.</summary>
        public bool ToImage(Stream stream, Rendering.ImageOrPrintOptions options) { Rendering.Placeholder.Write(stream, options, Name, ChartObject.Width, ChartObject.Height); return true; }
    }

    public class ChartCollection : List<Chart>
    {
        public Chart this[string name] => Find(c => c.Name == name);
    }
}

namespace Aspose.Cells
{
    public enum FilterOperatorType { None, LessOrEqual, LessThan, Equal, GreaterThan, NotEqual, GreaterOrEqual, BeginsWith, EndsWith, Contains }
}

namespace Aspose.Cells.Pivot
{
    public enum PivotFilterType { Count, Sum, Value, Caption, CaptionEqual, CaptionNotEqual, ValueEqual }

    /// <summary>A pivot field; a pivot engine is not part of this stand-in, so items are what was set.</summary>
    public class PivotField
    {
        public string Name { get; set; }
        public int BaseIndex { get; set; }
        public string[] Items { get; set; } = Array.Empty<string>();
        public short CurrentPageItem { get; set; }
    }

    public class PivotFieldCollection : List<PivotField>
    {
        public PivotField this[string name] => Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class PivotFilterAutoFilter
    {
        public int FieldIndex; public FilterOperatorType Operator; public object Criteria;
        public void Custom(int fieldIndex, FilterOperatorType operatorType, object criteria) { FieldIndex = fieldIndex; Operator = operatorType; Criteria = criteria; }
    }

    public class PivotFilter
    {
        public int FieldIndex { get; set; }
        public PivotFilterType FilterType { get; set; }
        public PivotFilterAutoFilter AutoFilter { get; } = new PivotFilterAutoFilter();
    }

    public class PivotFilterCollection : List<PivotFilter>
    {
        public int Add(int fieldIndex, PivotFilterType type) { Add(new PivotFilter { FieldIndex = fieldIndex, FilterType = type }); return Count - 1; }
        public void ClearFilter(int fieldIndex) => RemoveAll(f => f.FieldIndex == fieldIndex);
    }

    public class PivotTable
    {
        public string Name { get; set; }
        public PivotFieldCollection PageFields { get; } = new PivotFieldCollection();
        public PivotFieldCollection BaseFields { get; } = new PivotFieldCollection();
        public PivotFilterCollection PivotFilters { get; } = new PivotFilterCollection();
        /// <summary>
        /// ClearData, RefreshData and CalculateData have empty bodies, so the pivot table's cells
        /// are never rebuilt or recalculated, unlike Aspose.Cells.
        /// </summary>
        public void ClearData() { }
        public CellArea TableRange1 { get; set; }
        public void RefreshData() { }
        public void CalculateData() { }
    }

    public class PivotTableCollection : List<PivotTable>
    {
        public PivotTable this[string name] => Find(p => p.Name == name);
    }
}

namespace Aspose.Cells.WebExtensions
{
    public class WebExtensionProperty { public string Name { get; set; } public string Value { get; set; } }
    public class WebExtensionPropertyCollection : List<WebExtensionProperty>
    {
        public WebExtensionProperty this[string name] => Find(p => p.Name == name);
    }
    public class WebExtensionReference { public string Id { get; set; } public string StoreName { get; set; } public string Version { get; set; } }
    public class WebExtension
    {
        public string Id { get; set; }
        public WebExtensionReference Reference { get; } = new WebExtensionReference();
        public WebExtensionPropertyCollection Properties { get; } = new WebExtensionPropertyCollection();
    }
    public class WebExtensionCollection : List<WebExtension> { }
    public class WebExtensionTaskPane { public WebExtension WebExtension { get; set; } public bool IsVisible { get; set; } }
    public class WebExtensionTaskPaneCollection : List<WebExtensionTaskPane> { }
}
