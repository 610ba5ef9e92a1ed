// Stand-in for Aspose.Cells: sheet and chart images. A spreadsheet renderer is not rebuilt here: SVG output is a
// plain grid of the cells' text, other image types a blank image of the requested size (PNG or BMP).
using System.IO.Compression;
using System.Net;
using System.Text;
using Aspose.Cells.Drawing;

namespace Aspose.Cells.Rendering
{
    public class ImageOrPrintOptions
    {
        public ImageType ImageType { get; set; } = ImageType.Png;
        public bool OnePagePerSheet { get; set; }
        public bool OnlyArea { get; set; }
        public bool Transparent { get; set; }
        public int Quality { get; set; } = 100;
        public int HorizontalResolution { get; set; } = 96;
        public int VerticalResolution { get; set; } = 96;
        public bool AllColumnsInOnePagePerSheet { get; set; }
        public PrintingPageType PrintingPage { get; set; }
        internal int DesiredWidth, DesiredHeight;
        public void SetDesiredSize(int desiredWidth, int desiredHeight) => SetDesiredSize(desiredWidth, desiredHeight, true);
        /// <summary>
        /// The keepAspectRatio argument is ignored in this stub: the width and height are stored
        /// exactly as given. In Aspose.Cells, passing true keeps the sheet's aspect ratio within
        /// that size.
        /// </summary>
        public void SetDesiredSize(int desiredWidth, int desiredHeight, bool keepAspectRatio) { DesiredWidth = desiredWidth; DesiredHeight = desiredHeight; }
    }

    public class SheetRender
    {
        private readonly Worksheet _ws;
        private readonly ImageOrPrintOptions _options;
        public SheetRender(Worksheet worksheet, ImageOrPrintOptions options) { _ws = worksheet; _options = options ?? new ImageOrPrintOptions(); }
        /// <summary>
        /// This is fixed at 1 in this stub, whereas Aspose.Cells counts the pages that the sheet's
        /// content and the options produce.
        /// </summary>
        public int PageCount => 1;

        /// <summary>
        /// The pageIndex argument is ignored here, and every call draws the same image of the whole
        /// used area. Aspose.Cells renders only the requested page.
        /// </summary>
        public void ToImage(int pageIndex, Stream stream)
        {
            int rows = Math.Max(1, _ws.Cells.MaxDataRow + 1), cols = Math.Max(1, _ws.Cells.MaxDataColumn + 1);
            int w = _options.DesiredWidth > 0 ? _options.DesiredWidth : Math.Min(4000, cols * 64), h = _options.DesiredHeight > 0 ? _options.DesiredHeight : Math.Min(4000, rows * 20);
            if (_options.ImageType == ImageType.Svg)
            {
                var sb = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{w}\" height=\"{h}\">");
                for (int r = 0; r < rows && r < 200; r++)
                    for (int c = 0; c < cols && c < 50; c++)
                        sb.Append($"<text x=\"{c * 64 + 2}\" y=\"{r * 20 + 15}\" font-size=\"11\">{WebUtility.HtmlEncode(_ws.Cells[r, c].StringValue)}</text>");
                sb.Append("</svg>");
                var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }
            else Placeholder.Write(stream, _options, _ws.Name, w, h);
        }
        public void ToImage(int pageIndex, string fileName) { using var fs = File.Create(fileName); ToImage(pageIndex, fs); }
    }

    internal static class Placeholder
    {
        internal static void Write(Stream stream, ImageOrPrintOptions options, string title, int width, int height)
        {
            int w = Math.Max(1, options?.DesiredWidth > 0 ? options.DesiredWidth : width), h = Math.Max(1, options?.DesiredHeight > 0 ? options.DesiredHeight : height);
            if (options?.ImageType == ImageType.Svg)
            {
                var svg = Encoding.UTF8.GetBytes($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{w}\" height=\"{h}\"><text x=\"4\" y=\"16\">{WebUtility.HtmlEncode(title)}</text></svg>");
                stream.Write(svg, 0, svg.Length);
            }
            else if (options?.ImageType == ImageType.Bmp) WriteBmp(stream, w, h);
            else WritePng(stream, w, h);
        }

        private static void WriteBmp(Stream s, int w, int h)
        {
            int stride = (w * 3 + 3) & ~3, size = 54 + stride * h;
            var bw = new BinaryWriter(s);
            bw.Write((byte)'B'); bw.Write((byte)'M'); bw.Write(size); bw.Write(0); bw.Write(54);
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24); bw.Write(0); bw.Write(stride * h); bw.Write(3780); bw.Write(3780); bw.Write(0); bw.Write(0);
            var row = Enumerable.Repeat((byte)255, stride).ToArray();
            for (int y = 0; y < h; y++) bw.Write(row);
            bw.Flush();
        }

        private static void WritePng(Stream s, int w, int h)
        {
            s.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, w); BE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 2;
            Chunk(s, "IHDR", ihdr);
            using var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * 3];
                Array.Fill(row, (byte)255); row[0] = 0;
                for (int y = 0; y < h; y++) z.Write(row);
            }
            Chunk(s, "IDAT", raw.ToArray());
            Chunk(s, "IEND", Array.Empty<byte>());
        }

        private static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; BE(len, 0, data.Length); s.Write(len);
            var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (var b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            var c = new byte[4]; BE(c, 0, (int)~crc); s.Write(c);
        }
    }
}
