// Stand-in for Aspose.Cells: cell styles as detached values (GetStyle copies, SetStyle applies) mapped onto
// ClosedXML styles; StyleFlag limits which parts are applied.
using System.Drawing;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum TextAlignmentType { General, Left, Center, Right, Fill, Justify, CenterAcross, Distributed, Top, Bottom, JustifiedLow }
    public enum BackgroundType { None, Solid, Gray50, Gray75, Gray25, Gray12, Gray6 }
    public enum FontUnderlineType { None, Single, Double, Accounting, DoubleAccounting }
    public enum BorderType { LeftBorder, RightBorder, TopBorder, BottomBorder, DiagonalDown, DiagonalUp, Vertical, Horizontal }
    public enum CellBorderType { None, Thin, Medium, Dashed, Dotted, Thick, Double, Hair, MediumDashed, DashDot, MediumDashDot, DashDotDot, MediumDashDotDot, SlantedDashDot }

    public class Font
    {
        public string Name { get; set; } = "Calibri";
        public double Size { get; set; } = 11;
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsSubscript { get; set; }
        public bool IsSuperscript { get; set; }
        public FontUnderlineType Underline { get; set; }
        public Color Color { get; set; } = Color.Black;
    }

    public class Border
    {
        public CellBorderType LineStyle { get; set; }
        public Color Color { get; set; } = Color.Black;
    }

    public class BorderCollection
    {
        private readonly Dictionary<BorderType, Border> _borders = new();
        public Border this[BorderType type] => _borders.TryGetValue(type, out var b) ? b : _borders[type] = new Border();
    }

    public class Style
    {
        public string Name { get; set; }
        public Font Font { get; } = new Font();
        public BorderCollection Borders { get; } = new BorderCollection();
        public Color ForegroundColor { get; set; } = Color.Empty;
        public Color BackgroundColor { get; set; } = Color.Empty;
        public BackgroundType Pattern { get; set; }
        public TextAlignmentType HorizontalAlignment { get; set; }
        public TextAlignmentType VerticalAlignment { get; set; } = TextAlignmentType.Bottom;
        public bool IsTextWrapped { get; set; }
        public int IndentLevel { get; set; }
        public bool IsLocked { get; set; } = true;
        public int Number { get; set; }
        public string Custom { get; set; }

        internal static Style From(IXLStyle x)
        {
            var s = new Style();
            s.Font.Name = x.Font.FontName; s.Font.Size = x.Font.FontSize; s.Font.IsBold = x.Font.Bold; s.Font.IsItalic = x.Font.Italic;
            s.Font.Color = ToColor(x.Font.FontColor, Color.Black);
            s.Font.Underline = x.Font.Underline switch { XLFontUnderlineValues.Single => FontUnderlineType.Single, XLFontUnderlineValues.Double => FontUnderlineType.Double, XLFontUnderlineValues.SingleAccounting => FontUnderlineType.Accounting, XLFontUnderlineValues.DoubleAccounting => FontUnderlineType.DoubleAccounting, _ => FontUnderlineType.None };
            s.Font.IsSubscript = x.Font.VerticalAlignment == XLFontVerticalTextAlignmentValues.Subscript;
            s.Font.IsSuperscript = x.Font.VerticalAlignment == XLFontVerticalTextAlignmentValues.Superscript;
            // Any fill pattern other than solid or none is read back as Gray50, and ApplyTo writes
            // any of them as Gray125. Aspose.Cells keeps each pattern type as it is.
            s.Pattern = x.Fill.PatternType == XLFillPatternValues.Solid ? BackgroundType.Solid : x.Fill.PatternType == XLFillPatternValues.None ? BackgroundType.None : BackgroundType.Gray50;
            s.ForegroundColor = s.Pattern == BackgroundType.None ? Color.Empty : ToColor(x.Fill.BackgroundColor, Color.Empty);
            s.BackgroundColor = s.Pattern == BackgroundType.None ? Color.Empty : ToColor(x.Fill.PatternColor, Color.Empty);
            s.HorizontalAlignment = x.Alignment.Horizontal switch
            {
                XLAlignmentHorizontalValues.Left => TextAlignmentType.Left, XLAlignmentHorizontalValues.Center => TextAlignmentType.Center,
                XLAlignmentHorizontalValues.Right => TextAlignmentType.Right, XLAlignmentHorizontalValues.Fill => TextAlignmentType.Fill,
                XLAlignmentHorizontalValues.Justify => TextAlignmentType.Justify, XLAlignmentHorizontalValues.CenterContinuous => TextAlignmentType.CenterAcross,
                XLAlignmentHorizontalValues.Distributed => TextAlignmentType.Distributed, _ => TextAlignmentType.General
            };
            s.VerticalAlignment = x.Alignment.Vertical switch
            {
                XLAlignmentVerticalValues.Top => TextAlignmentType.Top, XLAlignmentVerticalValues.Center => TextAlignmentType.Center,
                XLAlignmentVerticalValues.Justify => TextAlignmentType.Justify, XLAlignmentVerticalValues.Distributed => TextAlignmentType.Distributed,
                _ => TextAlignmentType.Bottom
            };
            s.IsTextWrapped = x.Alignment.WrapText; s.IndentLevel = x.Alignment.Indent;
            s.IsLocked = x.Protection.Locked;
            s.Number = x.NumberFormat.NumberFormatId < 0 ? 0 : x.NumberFormat.NumberFormatId;
            s.Custom = string.IsNullOrEmpty(x.NumberFormat.Format) ? null : x.NumberFormat.Format;
            // Only the four outer borders are read here, and only those four are written in
            // ApplyTo. Diagonal, vertical and horizontal entries stay on the Style object but
            // never reach the cell, unlike in Aspose.Cells.
            Read(s.Borders[BorderType.LeftBorder], x.Border.LeftBorder, x.Border.LeftBorderColor);
            Read(s.Borders[BorderType.RightBorder], x.Border.RightBorder, x.Border.RightBorderColor);
            Read(s.Borders[BorderType.TopBorder], x.Border.TopBorder, x.Border.TopBorderColor);
            Read(s.Borders[BorderType.BottomBorder], x.Border.BottomBorder, x.Border.BottomBorderColor);
            return s;
        }

        private static void Read(Border b, XLBorderStyleValues v, XLColor c) { b.LineStyle = FromXL(v); b.Color = ToColor(c, Color.Black); }

        internal void ApplyTo(IXLStyle x, StyleFlag f)
        {
            bool all = f == null || f.All;
            if (all || f.FontName) x.Font.FontName = Font.Name;
            if (all || f.FontSize) x.Font.FontSize = Font.Size;
            if (all || f.FontBold) x.Font.Bold = Font.IsBold;
            if (all || f.FontItalic) x.Font.Italic = Font.IsItalic;
            if (all || f.FontColor) x.Font.FontColor = XLColor.FromColor(Font.Color.IsEmpty ? Color.Black : Font.Color);
            if (all || f.FontUnderline) x.Font.Underline = Font.Underline switch { FontUnderlineType.Single => XLFontUnderlineValues.Single, FontUnderlineType.Double => XLFontUnderlineValues.Double, FontUnderlineType.Accounting => XLFontUnderlineValues.SingleAccounting, FontUnderlineType.DoubleAccounting => XLFontUnderlineValues.DoubleAccounting, _ => XLFontUnderlineValues.None };
            // Subscript and superscript are applied only when the flag is null or All is set,
            // because this StyleFlag has no flag of its own for the font script.
            if (all) x.Font.VerticalAlignment = Font.IsSubscript ? XLFontVerticalTextAlignmentValues.Subscript : Font.IsSuperscript ? XLFontVerticalTextAlignmentValues.Superscript : XLFontVerticalTextAlignmentValues.Baseline;
            // Only ForegroundColor reaches the cell's fill here, and BackgroundColor is never
            // written. If ForegroundColor is empty, the fill is cleared even when Pattern is set.
            if (all || f.CellShading)
            {
                if (Pattern == BackgroundType.None || ForegroundColor.IsEmpty) x.Fill.PatternType = XLFillPatternValues.None;
                else { x.Fill.PatternType = Pattern == BackgroundType.Solid ? XLFillPatternValues.Solid : XLFillPatternValues.Gray125; x.Fill.BackgroundColor = XLColor.FromColor(ForegroundColor); }
            }
            if (all || f.HorizontalAlignment) x.Alignment.Horizontal = HorizontalAlignment switch
            {
                TextAlignmentType.Left => XLAlignmentHorizontalValues.Left, TextAlignmentType.Center => XLAlignmentHorizontalValues.Center,
                TextAlignmentType.Right => XLAlignmentHorizontalValues.Right, TextAlignmentType.Fill => XLAlignmentHorizontalValues.Fill,
                TextAlignmentType.Justify => XLAlignmentHorizontalValues.Justify, TextAlignmentType.CenterAcross => XLAlignmentHorizontalValues.CenterContinuous,
                TextAlignmentType.Distributed => XLAlignmentHorizontalValues.Distributed, _ => XLAlignmentHorizontalValues.General
            };
            if (all || f.VerticalAlignment) x.Alignment.Vertical = VerticalAlignment switch
            {
                TextAlignmentType.Top => XLAlignmentVerticalValues.Top, TextAlignmentType.Center => XLAlignmentVerticalValues.Center,
                TextAlignmentType.Justify => XLAlignmentVerticalValues.Justify, TextAlignmentType.Distributed => XLAlignmentVerticalValues.Distributed,
                _ => XLAlignmentVerticalValues.Bottom
            };
            if (all || f.WrapText) x.Alignment.WrapText = IsTextWrapped;
            if (all || f.Indent) x.Alignment.Indent = IndentLevel;
            if (all || f.Locked) x.Protection.Locked = IsLocked;
            if (all || f.NumberFormat)
            {
                if (!string.IsNullOrEmpty(Custom)) x.NumberFormat.Format = Custom;
                else x.NumberFormat.NumberFormatId = Number;
            }
            if (all || f.Borders || f.LeftBorder) Write(Borders[BorderType.LeftBorder], v => x.Border.LeftBorder = v, c => x.Border.LeftBorderColor = c);
            if (all || f.Borders || f.RightBorder) Write(Borders[BorderType.RightBorder], v => x.Border.RightBorder = v, c => x.Border.RightBorderColor = c);
            if (all || f.Borders || f.TopBorder) Write(Borders[BorderType.TopBorder], v => x.Border.TopBorder = v, c => x.Border.TopBorderColor = c);
            if (all || f.Borders || f.BottomBorder) Write(Borders[BorderType.BottomBorder], v => x.Border.BottomBorder = v, c => x.Border.BottomBorderColor = c);
        }

        private static void Write(Border b, Action<XLBorderStyleValues> style, Action<XLColor> color)
        {
            style(ToXL(b.LineStyle));
            if (b.LineStyle != CellBorderType.None) color(XLColor.FromColor(b.Color.IsEmpty ? Color.Black : b.Color));
        }

        internal static XLBorderStyleValues ToXL(CellBorderType t) => t switch
        {
            CellBorderType.Thin => XLBorderStyleValues.Thin, CellBorderType.Medium => XLBorderStyleValues.Medium, CellBorderType.Dashed => XLBorderStyleValues.Dashed,
            CellBorderType.Dotted => XLBorderStyleValues.Dotted, CellBorderType.Thick => XLBorderStyleValues.Thick, CellBorderType.Double => XLBorderStyleValues.Double,
            CellBorderType.Hair => XLBorderStyleValues.Hair, CellBorderType.MediumDashed => XLBorderStyleValues.MediumDashed, CellBorderType.DashDot => XLBorderStyleValues.DashDot,
            CellBorderType.MediumDashDot => XLBorderStyleValues.MediumDashDot, CellBorderType.DashDotDot => XLBorderStyleValues.DashDotDot,
            CellBorderType.MediumDashDotDot => XLBorderStyleValues.MediumDashDotDot, CellBorderType.SlantedDashDot => XLBorderStyleValues.SlantDashDot,
            _ => XLBorderStyleValues.None
        };

        private static CellBorderType FromXL(XLBorderStyleValues v) => v switch
        {
            XLBorderStyleValues.Thin => CellBorderType.Thin, XLBorderStyleValues.Medium => CellBorderType.Medium, XLBorderStyleValues.Dashed => CellBorderType.Dashed,
            XLBorderStyleValues.Dotted => CellBorderType.Dotted, XLBorderStyleValues.Thick => CellBorderType.Thick, XLBorderStyleValues.Double => CellBorderType.Double,
            XLBorderStyleValues.Hair => CellBorderType.Hair, XLBorderStyleValues.MediumDashed => CellBorderType.MediumDashed, XLBorderStyleValues.DashDot => CellBorderType.DashDot,
            XLBorderStyleValues.MediumDashDot => CellBorderType.MediumDashDot, XLBorderStyleValues.DashDotDot => CellBorderType.DashDotDot,
            XLBorderStyleValues.MediumDashDotDot => CellBorderType.MediumDashDotDot, XLBorderStyleValues.SlantDashDot => CellBorderType.SlantedDashDot,
            _ => CellBorderType.None
        };

        internal static Color ToColor(XLColor c, Color fallback)
        {
            try { return c != null && c.HasValue && c.ColorType == XLColorType.Color ? c.Color : fallback; }
            catch { return fallback; }
        }
    }

    /// <summary>Makes styles that belong to no workbook.</summary>
    public class CellsFactory
    {
        public Style CreateStyle() => new Style();
    }

    public class StyleFlag
    {
        public bool All { get; set; }
        public bool Borders { get; set; }
        public bool LeftBorder { get; set; }
        public bool RightBorder { get; set; }
        public bool TopBorder { get; set; }
        public bool BottomBorder { get; set; }
        public bool NumberFormat { get; set; }
        public bool HorizontalAlignment { get; set; }
        public bool VerticalAlignment { get; set; }
        public bool Indent { get; set; }
        public bool WrapText { get; set; }
        /// <summary>
        /// In this stub the property is write-only and sets the six font flags at once. In
        /// Aspose.Cells, Font can also be read.
        /// </summary>
        public bool Font { set { FontName = FontSize = FontBold = FontItalic = FontColor = FontUnderline = value; } }
        public bool FontName { get; set; }
        public bool FontSize { get; set; }
        public bool FontBold { get; set; }
        public bool FontItalic { get; set; }
        public bool FontColor { get; set; }
        public bool FontUnderline { get; set; }
        public bool CellShading { get; set; }
        public bool Locked { get; set; }
    }
}
