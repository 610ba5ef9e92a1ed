// Stand-in for Aspose.Slides: PDF output. A slide renderer is not rebuilt: each slide becomes a page of the slide's
// size with the shapes' text and the PNG or JPEG pictures at their positions (PDFsharp).
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Aspose.Slides
{
    internal static class PdfWriter
    {
        /// <summary>
        /// Unlike Aspose.Slides, which renders each slide as drawn, this writes only pictures and
        /// plain black text. SVG pictures, fills and lines are left out, and a shape that throws
        /// while drawing is skipped.
        /// </summary>
        internal static void Write(Presentation pres, Stream stream)
        {
            FontResolver.Ensure();
            using var pdf = new PdfDocument();
            var size = pres.SlideSize;
            foreach (var slide in pres.Slides)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(size.Width); page.Height = XUnit.FromPoint(size.Height);
                using var g = XGraphics.FromPdfPage(page);
                foreach (var shape in slide.Shapes)
                {
                    try
                    {
                        if (shape is PictureFrame pf && pf.PictureFormat.Picture.Image is PPImage img && img.Data.Length > 0 && img.ContentType != "image/svg+xml")
                        {
                            using var ms = new MemoryStream(img.Data);
                            using var xi = XImage.FromStream(ms);
                            g.DrawImage(xi, shape.X, shape.Y, shape.Width, shape.Height);
                        }
                        else if (shape is IAutoShape a) DrawText(g, a.TextFrame, shape.X, shape.Y);
                        else if (shape is ITable t)
                        {
                            var tbl = (Table)t;
                            float y = shape.Y;
                            for (int r = 0; r < t.Rows.Count; r++)
                            {
                                float x = shape.X;
                                for (int c = 0; c < t.Columns.Count; c++) { DrawText(g, t[c, r].TextFrame, x, y); x += t.Columns[c].Width; }
                                y += shape.Height / Math.Max(1, t.Rows.Count);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            if (pdf.PageCount == 0) pdf.AddPage();
            pdf.Save(stream, false);
        }

        private static void DrawText(XGraphics g, ITextFrame frame, float x, float y)
        {
            foreach (var p in frame.Paragraphs)
            {
                float size = p.Portions.Select(r => r.PortionFormat.FontHeight).DefaultIfEmpty(18).Max();
                var font = new XFont(FontResolver.Family, size);
                y += size * 1.2f;
                g.DrawString(p.Text, font, XBrushes.Black, new XPoint(x + 4, y));
            }
        }
    }

    /// <summary>PDFsharp needs a font source off Windows: a TrueType font from the usual system font folders.</summary>
    internal class FontResolver : IFontResolver
    {
        internal const string Family = "DejaVu Sans";
        private static readonly object Lock = new();
        private byte[] _font;
        internal static void Ensure() { lock (Lock) if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontResolver(); }
        /// <summary>
        /// Every family, bold and italic request resolves to the one regular face that GetFont
        /// loads, so styled text is drawn upright at normal weight.
        /// </summary>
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
