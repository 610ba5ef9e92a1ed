// Stand-in for Aspose.Cells: PDF output. A spreadsheet renderer is not rebuilt: each visible sheet's print area
// (or used range) is written as a grid of the cells' shown text, one or more pages per sheet (PDFsharp).
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Aspose.Cells
{
    internal static class PdfOutput
    {
        internal static void Write(Workbook book, Stream stream)
        {
            FontResolver.Ensure();
            using var pdf = new PdfDocument();
            // Only cell text is drawn, in one 8-point font, with no borders, fills, images or cell
            // formatting, and columns past the right margin are cut off. Aspose.Cells renders the
            // formatted sheet and moves such columns to further pages.
            foreach (var ws in book.Worksheets.Where(w => w.IsVisible))
            {
                CellArea area;
                // Only the first area of a comma-separated print area is printed.
                if (!string.IsNullOrEmpty(ws.PageSetup.PrintArea) && CellsHelper.TryParseArea(ws.PageSetup.PrintArea.Split(',')[0], out var r1, out var c1, out var r2, out var c2))
                    area = CellArea.CreateCellArea(r1, c1, r2, c2);
                else area = CellArea.CreateCellArea(0, 0, Math.Max(0, ws.Cells.MaxDataRow), Math.Max(0, ws.Cells.MaxDataColumn));
                bool landscape = ws.PageSetup.Orientation == PageOrientationType.Landscape;
                double pw = landscape ? 842 : 595, ph = landscape ? 595 : 842, margin = 36;
                PdfPage page = null; XGraphics g = null; double y = ph;
                var font = new XFont(FontResolver.Family, 8);
                for (int r = area.StartRow; r <= area.EndRow; r++)
                {
                    double h = Math.Max(10, ws.Cells.GetRowHeight(r));
                    if (y + h > ph - margin)
                    {
                        g?.Dispose();
                        page = pdf.AddPage(); page.Width = XUnit.FromPoint(pw); page.Height = XUnit.FromPoint(ph);
                        g = XGraphics.FromPdfPage(page); y = margin;
                    }
                    double x = margin;
                    for (int c = area.StartColumn; c <= area.EndColumn && x < pw - margin; c++)
                    {
                        double w = Math.Max(10, ws.Cells.GetColumnWidth(c) * 5.25);
                        var text = ws.Cells[r, c].StringValue;
                        if (!string.IsNullOrEmpty(text)) g.DrawString(text, font, XBrushes.Black, new XRect(x + 1, y, w - 2, h), XStringFormats.CenterLeft);
                        x += w;
                    }
                    y += h;
                }
                g?.Dispose();
            }
            if (pdf.PageCount == 0) pdf.AddPage();
            pdf.Save(stream, false);
        }
    }

    /// <summary>PDFsharp needs a font source off Windows: a TrueType font from the usual system font folders.</summary>
    internal class FontResolver : IFontResolver
    {
        internal const string Family = "DejaVu Sans";
        private static readonly object Lock = new();
        private byte[] _font;
        internal static void Ensure() { lock (Lock) if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontResolver(); }
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo("regular");
        public byte[] GetFont(string faceName)
        {
            if (_font != null) return _font;
            var dirs = new[] { "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }
                .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).ToList();
            foreach (var name in new[] { "DejaVuSans.ttf", "LiberationSans-Regular.ttf", "Arial.ttf", "arial.ttf" })
                foreach (var d in dirs)
                {
                    var f = Directory.EnumerateFiles(d, name, SearchOption.AllDirectories).FirstOrDefault();
                    if (f != null) return _font = File.ReadAllBytes(f);
                }
            throw new InvalidOperationException("No TrueType font found in the system font folders.");
        }
    }
}
