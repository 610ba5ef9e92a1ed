// Stand-in for Telerik.Windows.Documents.Flow: a flow document of text paragraphs (font size, spacing, line
// spacing, tab stops with leaders) built through an editor and exported to PDF with PDFsharp. Lengths and font
// sizes are in device-independent pixels (1/96 inch), as the callers give them.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Telerik.Windows.Documents.Flow.Model.Styles;

namespace Telerik.Windows.Documents.Flow.Model
{
    public class Run
    {
        public string Text { get; set; }
        public double FontSize { get; set; }
        public bool LineBreakAfter { get; set; }
    }

    public class Paragraph
    {
        public List<Run> Runs { get; } = new();
        public double SpacingAfter { get; set; }
        public double LineSpacing { get; set; } = 1;
        public TabStopCollection TabStops { get; set; } = new TabStopCollection();
    }

    public class RadFlowDocument
    {
        public List<Paragraph> Paragraphs { get; } = new();
        /// <summary>Letter size with one-inch margins, in DIP.</summary>
        public double PageWidth { get; set; } = 816;
        public double PageHeight { get; set; } = 1056;
        public double Margin { get; set; } = 96;
    }
}

namespace Telerik.Windows.Documents.Flow.Model.Styles
{
    public enum TabStopType { Left, Center, Right, Decimal, Bar, Clear }
    public enum TabStopLeader { None, Dot, Hyphen, Underscore, MiddleDot }

    public class TabStop
    {
        public TabStop(double position, TabStopType type = TabStopType.Left, TabStopLeader leader = TabStopLeader.None) { Position = position; Type = type; Leader = leader; }
        public double Position { get; }
        public TabStopType Type { get; }
        public TabStopLeader Leader { get; }
    }

    /// <summary>An immutable list of tab stops: Insert returns a new collection.</summary>
    public class TabStopCollection : IEnumerable<TabStop>
    {
        private readonly List<TabStop> _stops;
        public TabStopCollection() => _stops = new List<TabStop>();
        private TabStopCollection(IEnumerable<TabStop> stops) => _stops = stops.OrderBy(s => s.Position).ToList();
        public int Count => _stops.Count;
        public TabStopCollection Insert(TabStop tabStop) => new TabStopCollection(_stops.Where(s => s.Position != tabStop.Position).Append(tabStop));
        public IEnumerator<TabStop> GetEnumerator() => _stops.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LocalProperty<T> { public T LocalValue { get; set; } }

    public class CharacterProperties { public LocalProperty<double> FontSize { get; } = new() { LocalValue = 14.67 }; }

    public class ParagraphProperties
    {
        public LocalProperty<double> SpacingAfter { get; } = new() { LocalValue = 0 };
        public LocalProperty<double> LineSpacing { get; } = new() { LocalValue = 1 };
        public LocalProperty<TabStopCollection> TabStops { get; } = new() { LocalValue = new TabStopCollection() };
    }
}

namespace Telerik.Windows.Documents.Flow.Model.Editing
{
    using Telerik.Windows.Documents.Flow.Model;

    /// <summary>Appends text at the end of the document with the current character and paragraph formatting.</summary>
    public class RadFlowDocumentEditor
    {
        private readonly RadFlowDocument _doc;
        public RadFlowDocumentEditor(RadFlowDocument document) { _doc = document; }
        public CharacterProperties CharacterFormatting { get; } = new CharacterProperties();
        public ParagraphProperties ParagraphFormatting { get; } = new ParagraphProperties();

        private Paragraph Current => _doc.Paragraphs.Count > 0 ? _doc.Paragraphs[^1] : InsertParagraph();

        /// <summary>Text with "\n" breaks the line inside the paragraph.</summary>
        public Run InsertText(string text)
        {
            var p = Current;
            var lines = (text ?? "").Replace("\r", "").Split('\n');
            Run last = null;
            for (int i = 0; i < lines.Length; i++)
            {
                last = new Run { Text = lines[i], FontSize = CharacterFormatting.FontSize.LocalValue, LineBreakAfter = i < lines.Length - 1 };
                p.Runs.Add(last);
            }
            return last;
        }

        public Run InsertLine(string text)
        {
            var run = InsertText(text);
            run.LineBreakAfter = true;
            return run;
        }

        public Paragraph InsertParagraph()
        {
            var p = new Paragraph
            {
                SpacingAfter = ParagraphFormatting.SpacingAfter.LocalValue,
                LineSpacing = ParagraphFormatting.LineSpacing.LocalValue <= 0 ? 1 : ParagraphFormatting.LineSpacing.LocalValue,
                TabStops = ParagraphFormatting.TabStops.LocalValue ?? new TabStopCollection()
            };
            _doc.Paragraphs.Add(p);
            return p;
        }
    }
}

namespace Telerik.Windows.Documents.Flow.FormatProviders.Pdf
{
    using Telerik.Windows.Documents.Flow.Model;

    public class PdfFormatProvider
    {
        private const double PtPerDip = 0.75;

        public void Export(RadFlowDocument document, Stream output)
        {
            FontResolver.Ensure();
            using var pdf = new PdfDocument();
            double margin = document.Margin * PtPerDip, width = document.PageWidth * PtPerDip, height = document.PageHeight * PtPerDip;
            PdfPage page = null; XGraphics g = null; double y = 0;
            void NewPage()
            {
                g?.Dispose();
                page = pdf.AddPage(); page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
                g = XGraphics.FromPdfPage(page); y = margin;
            }
            NewPage();
            foreach (var p in document.Paragraphs)
            {
                // Lines of the paragraph: runs up to each line break.
                var lines = new List<List<Run>> { new() };
                foreach (var r in p.Runs) { lines[^1].Add(r); if (r.LineBreakAfter) lines.Add(new()); }
                if (lines.Count > 1 && lines[^1].Count == 0) lines.RemoveAt(lines.Count - 1);
                foreach (var line in lines)
                {
                    double size = (line.Count == 0 ? 14.67 : line.Max(r => r.FontSize)) * PtPerDip;
                    double lineHeight = size * 1.2 * p.LineSpacing;
                    if (y + lineHeight > height - margin) NewPage();
                    // Runs are laid end to end from the left margin and a line is never wrapped,
                    // so text wider than the page runs past the right margin; Telerik's PDF export
                    // breaks such lines at the page width.
                    double x = margin;
                    foreach (var run in line)
                    {
                        var font = new XFont(FontResolver.Family, run.FontSize * PtPerDip);
                        var parts = (run.Text ?? "").Split('\t');
                        for (int i = 0; i < parts.Length; i++)
                        {
                            if (i > 0) x = Tab(g, p, font, x, margin, y + size, parts[i]);
                            if (parts[i].Length > 0)
                            {
                                g.DrawString(parts[i], font, XBrushes.Black, new XPoint(x, y + size));
                                x += g.MeasureString(parts[i], font).Width;
                            }
                        }
                    }
                    y += lineHeight;
                }
                y += p.SpacingAfter * PtPerDip;
            }
            g?.Dispose();
            pdf.Save(output, false);
        }

        /// <summary>Moves to the next tab stop; a right stop ends the following text at its position, with the leader before it.</summary>
        private static double Tab(XGraphics g, Paragraph p, XFont font, double x, double margin, double baseline, string following)
        {
            var stop = p.TabStops.FirstOrDefault(s => margin + s.Position * PtPerDip > x);
            if (stop == null) return x + 36;
            double pos = margin + stop.Position * PtPerDip;
            // Only a Right stop is aligned here; Center and Decimal stops are placed as Left ones,
            // unlike Telerik, which centres text on a Center stop and aligns a Decimal stop on the
            // decimal separator.
            double target = stop.Type == TabStopType.Right ? pos - g.MeasureString(following, font).Width : pos;
            if (stop.Leader != TabStopLeader.None && target > x)
            {
                string ch = stop.Leader switch { TabStopLeader.Dot => ".", TabStopLeader.Hyphen => "-", TabStopLeader.Underscore => "_", _ => "·" };
                double w = g.MeasureString(ch, font).Width;
                int n = Math.Max(0, (int)((target - x) / w) - 1);
                if (n > 0) g.DrawString(new string(ch[0], n), font, XBrushes.Black, new XPoint(target - n * w, baseline));
            }
            return Math.Max(x, target);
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
