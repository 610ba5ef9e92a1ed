// Stand-in for Aspose.Slides: tables (a:tbl in a graphic frame) and picture frames with their images.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    public interface ITable : IShape
    {
        IRowCollection Rows { get; }
        IColumnCollection Columns { get; }
        ICell this[int columnIndex, int rowIndex] { get; }
    }

    public interface ICell
    {
        ITextFrame TextFrame { get; }
        bool IsMergedCell { get; }
    }

    public interface IRow { }
    public interface IColumn { float Width { get; set; } }
    /// <summary>
    /// withAttachedRows is ignored in this stub, so only the one given row is cloned or removed; in
    /// Aspose.Slides, passing true also clones or removes the rows attached to it through merged
    /// cells.
    /// </summary>
    public interface IRowCollection { int Count { get; } IRow this[int index] { get; } void AddClone(IRow row, bool withAttachedRows); void RemoveAt(int index, bool withAttachedRows); }
    /// <summary>
    /// withAttachedColumns is ignored in this stub, so only the one given column is cloned or
    /// removed; in Aspose.Slides, passing true also clones or removes the columns attached to it
    /// through merged cells.
    /// </summary>
    public interface IColumnCollection { int Count { get; } IColumn this[int index] { get; } void AddClone(IColumn column, bool withAttachedColumns); void RemoveAt(int index, bool withAttachedColumns); }

    public class Table : Shape, ITable
    {
        internal Table(Slide slide, P.GraphicFrame x) : base(slide, x) { }
        internal A.Table Tbl => El.Descendants<A.Table>().First();
        public IRowCollection Rows => new RowCollection(this);
        public IColumnCollection Columns => new ColumnCollection(this);
        public ICell this[int columnIndex, int rowIndex] => new Cell(Tbl.Elements<A.TableRow>().ElementAt(rowIndex).Elements<A.TableCell>().ElementAt(columnIndex));
    }

    internal class Cell : ICell
    {
        private readonly A.TableCell _c;
        internal Cell(A.TableCell c) => _c = c;
        public ITextFrame TextFrame => new TextFrame(_c.TextBody ??= new A.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph()));
        public bool IsMergedCell => (_c.GridSpan?.Value ?? 1) > 1 || (_c.RowSpan?.Value ?? 1) > 1 || (_c.HorizontalMerge?.Value ?? false) || (_c.VerticalMerge?.Value ?? false);
    }

    internal class Row : IRow { internal A.TableRow X; internal Row(A.TableRow x) => X = x; }
    internal class Column : IColumn
    {
        internal A.GridColumn X; internal Column(A.GridColumn x) => X = x;
        public float Width { get => (X.Width?.Value ?? 0) / 12700f; set => X.Width = (long)(value * 12700); }
    }

    internal class RowCollection : IRowCollection
    {
        private readonly Table _t;
        internal RowCollection(Table t) => _t = t;
        private List<A.TableRow> All => _t.Tbl.Elements<A.TableRow>().ToList();
        public int Count => All.Count;
        public IRow this[int index] => new Row(All[index]);
        public void AddClone(IRow row, bool withAttachedRows)
        {
            var copy = (A.TableRow)((Row)row).X.CloneNode(true);
            All[^1].InsertAfterSelf(copy);
            _t.Height += (copy.Height?.Value ?? 0) / 12700f;
        }
        public void RemoveAt(int index, bool withAttachedRows)
        {
            var r = All[index];
            _t.Height = Math.Max(0, _t.Height - (r.Height?.Value ?? 0) / 12700f);
            r.Remove();
        }
    }

    internal class ColumnCollection : IColumnCollection
    {
        private readonly Table _t;
        internal ColumnCollection(Table t) => _t = t;
        private A.TableGrid Grid => _t.Tbl.TableGrid;
        private List<A.GridColumn> All => Grid.Elements<A.GridColumn>().ToList();
        public int Count => All.Count;
        public IColumn this[int index] => new Column(All[index]);
        /// <summary>Appends a copy of the column: its grid width and each row's cell.</summary>
        public void AddClone(IColumn column, bool withAttachedColumns)
        {
            var src = ((Column)column).X;
            int index = All.IndexOf(src);
            All[^1].InsertAfterSelf((A.GridColumn)src.CloneNode(true));
            foreach (var row in _t.Tbl.Elements<A.TableRow>())
            {
                var cells = row.Elements<A.TableCell>().ToList();
                cells[^1].InsertAfterSelf((A.TableCell)cells[Math.Min(index, cells.Count - 1)].CloneNode(true));
            }
            _t.Width += (src.Width?.Value ?? 0) / 12700f;
        }
        public void RemoveAt(int index, bool withAttachedColumns)
        {
            var col = All[index];
            _t.Width = Math.Max(0, _t.Width - (col.Width?.Value ?? 0) / 12700f);
            col.Remove();
            foreach (var row in _t.Tbl.Elements<A.TableRow>()) row.Elements<A.TableCell>().ElementAtOrDefault(index)?.Remove();
        }
    }

    public class PictureFrameLock { public bool AspectRatioLocked { get; set; } = true; }

    public class PictureFrame : Shape
    {
        internal PictureFrame(Slide slide, P.Picture x) : base(slide, x) { }
        internal P.Picture Pic => (P.Picture)El;
        public PictureFillFormat PictureFormat => new PictureFillFormat(this);
        /// <summary>
        /// In this stub, setting AspectRatioLocked changes nothing in the slide XML, so the lock is
        /// lost on save; in Aspose.Slides, the picture frame's lock is saved with the presentation.
        /// </summary>
        public PictureFrameLock PictureFrameLock { get; } = new PictureFrameLock();
    }

    public class PictureFillFormat
    {
        private readonly PictureFrame _frame;
        internal PictureFillFormat(PictureFrame frame) => _frame = frame;
        public ISlidesPicture Picture => new SlidesPicture(_frame);
        /// <summary>
        /// PictureFormat builds a new PictureFillFormat on every read, so in this stub a Dpi value
        /// that is set is gone on the next access and never affects the picture; in Aspose.Slides,
        /// the value stays on the frame's fill.
        /// </summary>
        public int Dpi { get; set; }
    }

    public interface ISlidesPicture { IPPImage Image { get; set; } }

    /// <summary>The frame's picture: reading gives its image part, setting adds the image to the slide and points the frame at it.</summary>
    internal class SlidesPicture : ISlidesPicture
    {
        private readonly PictureFrame _frame;
        internal SlidesPicture(PictureFrame frame) => _frame = frame;
        private A.Blip Blip => _frame.Pic.BlipFill?.Blip;
        public IPPImage Image
        {
            get
            {
                var id = Blip?.Embed?.Value;
                if (id == null || _frame.SlidePart.GetPartById(id) is not ImagePart part) return new PPImage(Array.Empty<byte>(), "image/png", (int)(_frame.Width * 96 / 72), (int)(_frame.Height * 96 / 72));
                using var s = part.GetStream();
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                return PPImage.From(ms.ToArray(), part.ContentType);
            }
            set
            {
                var img = (PPImage)value;
                var part = _frame.SlidePart.AddNewPart<ImagePart>(img.ContentType);
                using (var ms = new MemoryStream(img.Data)) part.FeedData(ms);
                var blip = Blip;
                if (blip == null) return;
                blip.Embed = _frame.SlidePart.GetIdOfPart(part);
            }
        }
    }

    public interface IPPImage
    {
        int Width { get; }
        int Height { get; }
        string ContentType { get; }
        byte[] BinaryData { get; }
    }

    public interface ISvgImage { byte[] Data { get; } }

    public class SvgImage : ISvgImage
    {
        public SvgImage(Stream stream) { using var ms = new MemoryStream(); stream.CopyTo(ms); Data = ms.ToArray(); }
        public SvgImage(byte[] data) => Data = data;
        public byte[] Data { get; }
    }

    /// <summary>Image bytes with the pixel size read from the PNG, JPEG, BMP or SVG header.</summary>
    internal class PPImage : IPPImage
    {
        internal PPImage(byte[] data, string contentType, int width, int height) { Data = data; ContentType = contentType; Width = width; Height = height; }
        internal byte[] Data { get; }
        public byte[] BinaryData => Data;
        public string ContentType { get; }
        public int Width { get; }
        public int Height { get; }

        internal static PPImage From(byte[] d, string contentType = null)
        {
            int w = 0, h = 0;
            if (d.Length > 24 && d[0] == 0x89 && d[1] == (byte)'P') { w = BE(d, 16); h = BE(d, 20); contentType ??= "image/png"; }
            else if (d.Length > 26 && d[0] == (byte)'B' && d[1] == (byte)'M') { w = BitConverter.ToInt32(d, 18); h = Math.Abs(BitConverter.ToInt32(d, 22)); contentType ??= "image/bmp"; }
            else if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                contentType ??= "image/jpeg";
                for (int i = 2; i + 9 < d.Length;)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte m = d[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = (d[i + 5] << 8) | d[i + 6]; w = (d[i + 7] << 8) | d[i + 8]; break; }
                    i += 2 + ((d[i + 2] << 8) | d[i + 3]);
                }
            }
            else
            {
                var text = System.Text.Encoding.UTF8.GetString(d, 0, Math.Min(d.Length, 512));
                var mw = System.Text.RegularExpressions.Regex.Match(text, "width=\"(\\d+)");
                var mh = System.Text.RegularExpressions.Regex.Match(text, "height=\"(\\d+)");
                if (mw.Success) w = int.Parse(mw.Groups[1].Value);
                if (mh.Success) h = int.Parse(mh.Groups[1].Value);
                contentType ??= text.Contains("<svg") ? "image/svg+xml" : "image/png";
            }
            return new PPImage(d, contentType, w, h);
        }
        private static int BE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
    }

    public class ImageCollection
    {
        private readonly List<IPPImage> _images = new();
        public int Count => _images.Count;
        public IPPImage AddImage(Stream stream) { using var ms = new MemoryStream(); stream.CopyTo(ms); return Add(PPImage.From(ms.ToArray())); }
        public IPPImage AddImage(byte[] data) => Add(PPImage.From(data));
        public IPPImage AddImage(ISvgImage svg) => Add(PPImage.From(svg.Data, "image/svg+xml"));
        private IPPImage Add(IPPImage image) { _images.Add(image); return image; }
    }
}
