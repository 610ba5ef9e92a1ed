// Stand-in for Aspose.Pdf: a PDF document (pages, outlines with destinations, page number stamps) on top of
// PDFsharp. Outlines and stamps are written into the PDFsharp document when it is saved.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Aspose.Pdf.Annotations;

namespace Aspose.Pdf
{
    /// <summary>
    /// Wraps a PDFsharp document as an Aspose.Pdf Document. Each Page wraps one PDFsharp page and
    /// is cached so that stamps added to it survive between lookups. Save rebuilds the outline tree
    /// from Outlines, applies PageMode and draws the stamps before writing, so edits made directly
    /// to X.Outlines are lost.
    /// </summary>
    public enum PageMode { UseNone, UseOutlines, UseThumbs, FullScreen, UseOC, UseAttachments }

    public class PdfException : Exception { public PdfException(string message, Exception inner = null) : base(message, inner) { } }
    public class InvalidPdfFileFormatException : PdfException { public InvalidPdfFileFormatException(string message, Exception inner = null) : base(message, inner) { } }
    public class InvalidPasswordException : PdfException { public InvalidPasswordException(string message, Exception inner = null) : base(message, inner) { } }

    public class License
    {
        /// <summary>
        /// Does nothing with the file or stream, unlike Aspose.Pdf, which reads and applies the
        /// license.
        /// </summary>
        public void SetLicense(string file) { }
        public void SetLicense(Stream stream) { }
    }

    public class DocumentInfo
    {
        private readonly PdfDocument _x;
        internal DocumentInfo(PdfDocument x) => _x = x;
        public string Title { get => _x.Info.Title; set => _x.Info.Title = value; }
        public string Author { get => _x.Info.Author; set => _x.Info.Author = value; }
        public string Subject { get => _x.Info.Subject; set => _x.Info.Subject = value; }
    }

    public class Document : IDisposable
    {
        internal PdfDocument X;
        public PageCollection Pages { get; }
        public OutlineCollection Outlines { get; }
        public DocumentInfo Info { get; }
        public PageMode PageMode { get; set; }

        public Document() : this(new PdfDocument()) { }
        public Document(string file) : this(File.OpenRead(file)) { }
        public Document(Stream stream) : this(Open(stream, PdfDocumentOpenMode.Modify)) { }

        private Document(PdfDocument x)
        {
            FontResolver.Ensure();
            X = x;
            Pages = new PageCollection(this);
            Info = new DocumentInfo(x);
            Outlines = new OutlineCollection(this);
            Outlines.Load(x.Outlines);
        }

        internal static PdfDocument Open(Stream stream, PdfDocumentOpenMode mode)
        {
            try
            {
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Position = 0;
                return PdfReader.Open(ms, mode);
            }
            catch (PdfReaderException e) { throw new InvalidPdfFileFormatException(e.Message, e); }
            catch (InvalidOperationException e) { throw new InvalidPdfFileFormatException(e.Message, e); }
        }

        public void Save(string file) { using var fs = File.Create(file); Save(fs); }

        public void Save(Stream stream)
        {
            X.Outlines.Clear();
            foreach (var o in Outlines) o.WriteTo(X.Outlines, this);
            X.PageMode = PageMode switch { PageMode.UseOutlines => PdfPageMode.UseOutlines, PageMode.UseThumbs => PdfPageMode.UseThumbs, PageMode.FullScreen => PdfPageMode.FullScreen, PageMode.UseOC => PdfPageMode.UseOC, PageMode.UseAttachments => PdfPageMode.UseAttachments, _ => PdfPageMode.UseNone };
            for (int i = 0; i < X.PageCount; i++) Pages[i + 1].DrawStamps(i + 1, X.PageCount);
            if (X.PageCount == 0) X.AddPage();
            X.Save(stream, false);
        }

        public void Dispose() => X.Dispose();
        public override string ToString() => Info.Title ?? "Document";
    }

    public class PageCollection : IEnumerable<Page>
    {
        private readonly Document _doc;
        private readonly Dictionary<PdfPage, Page> _pages = new();
        internal PageCollection(Document doc) => _doc = doc;
        public int Count => _doc.X.PageCount;
        /// <summary>Pages count from 1.</summary>
        public Page this[int index]
        {
            get
            {
                if (index < 1 || index > Count) throw new IndexOutOfRangeException($"Page {index} is not in 1..{Count}");
                var p = _doc.X.Pages[index - 1];
                return _pages.TryGetValue(p, out var page) ? page : _pages[p] = new Page(p);
            }
        }
        public Page Add() { _doc.X.AddPage(); return this[Count]; }
        public void Add(IEnumerable<Page> pages) { foreach (var p in pages) _doc.X.AddPage(p.X); }
        public IEnumerator<Page> GetEnumerator() => Enumerable.Range(1, Count).Select(i => this[i]).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Rectangle
    {
        public Rectangle(double llx, double lly, double urx, double ury) { LLX = llx; LLY = lly; URX = urx; URY = ury; }
        public double LLX { get; } public double LLY { get; } public double URX { get; } public double URY { get; }
        public double Width => URX - LLX;
        public double Height => URY - LLY;
    }

    public class PageInfo { public double Width { get; set; } public double Height { get; set; } }

    public class Page
    {
        internal readonly PdfPage X;
        private readonly List<Stamp> _stamps = new();
        internal Page(PdfPage x) => X = x;
        /// <summary>
        /// Returns a new object on each read, so setting Width or Height on it leaves the page
        /// unchanged, unlike Aspose.Pdf, where that sets the page size.
        /// </summary>
        public PageInfo PageInfo => new PageInfo { Width = X.Width.Point, Height = X.Height.Point };
        public Rectangle MediaBox => new Rectangle(X.MediaBox.X1, X.MediaBox.Y1, X.MediaBox.X2, X.MediaBox.Y2);
        public int Number => X.Owner.Pages.Cast<PdfPage>().ToList().IndexOf(X) + 1;
        public void AddStamp(Stamp stamp) => _stamps.Add(stamp);

        internal void DrawStamps(int number, int total)
        {
            if (_stamps.Count == 0) return;
            using (var g = XGraphics.FromPdfPage(X, XGraphicsPdfPageOptions.Append))
                foreach (var s in _stamps) s.Draw(g, X, number, total);
            _stamps.Clear();
        }
    }

    public abstract class Stamp
    {
        /// <summary>Distance from the left edge, and from the bottom edge, in points.</summary>
        public double XIndent { get; set; }
        public double YIndent { get; set; }
        internal abstract void Draw(XGraphics g, PdfPage page, int number, int total);
    }

    /// <summary>Writes the page number ("#" in Format) centred on the stamp position.</summary>
    public class PageNumberStamp : Stamp
    {
        public string Format { get; set; } = "#";
        public int StartingNumber { get; set; } = 1;
        public double FontSize { get; set; } = 14;
        internal override void Draw(XGraphics g, PdfPage page, int number, int total)
        {
            var text = Format.Replace("#", (number - 1 + StartingNumber).ToString());
            var font = new XFont(FontResolver.Family, FontSize);
            var size = g.MeasureString(text, font);
            double y = page.Height.Point - YIndent;
            g.DrawString(text, font, XBrushes.Black, new XPoint(XIndent - size.Width / 2, y + size.Height / 2));
        }
    }

    /// <summary>The document's root outlines.</summary>
    public class OutlineCollection : IEnumerable<OutlineItemCollection>
    {
        internal readonly Document Doc;
        private readonly List<OutlineItemCollection> _items = new();
        internal OutlineCollection(Document doc) => Doc = doc;
        public int Count => _items.Count;
        public void Add(OutlineItemCollection item) { item.Level = 1; _items.Add(item); }
        public void Clear() => _items.Clear();
        public bool Remove(OutlineItemCollection item) => _items.Remove(item);
        public IEnumerator<OutlineItemCollection> GetEnumerator() => _items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Load(PdfOutlineCollection outlines)
        {
            foreach (var o in outlines) _items.Add(OutlineItemCollection.From(this, o, 1));
        }
    }

    /// <summary>One outline item (bookmark) and its children.</summary>
    public class OutlineItemCollection : IEnumerable<OutlineItemCollection>
    {
        private readonly OutlineCollection _root;
        private readonly List<OutlineItemCollection> _children = new();
        public OutlineItemCollection(OutlineCollection root) => _root = root;
        public string Title { get; set; }
        public bool Open { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public object Destination { get; set; }
        public int Level { get; internal set; } = 1;
        public int Count => _children.Count;
        public void Add(OutlineItemCollection child) { child.Level = Level + 1; _children.Add(child); }
        /// <summary>
        /// Removes the item only from the root list, so a child item stays under its parent, unlike
        /// Aspose.Pdf, which deletes the item from wherever it sits.
        /// </summary>
        public void Delete() => _root.Remove(this);
        public IEnumerator<OutlineItemCollection> GetEnumerator() => _children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal static OutlineItemCollection From(OutlineCollection root, PdfOutline o, int level)
        {
            var item = new OutlineItemCollection(root) { Title = o.Title, Open = o.Opened, Level = level };
            var page = o.DestinationPage;
            if (page != null)
            {
                int number = root.Doc.X.Pages.Cast<PdfPage>().ToList().IndexOf(page) + 1;
                if (number > 0) item.Destination = new XYZExplicitDestination(number, o.Left ?? 0, o.Top ?? 0, o.Zoom ?? 0);
            }
            foreach (var child in o.Outlines) item._children.Add(From(root, child, level + 1));
            return item;
        }

        internal void WriteTo(PdfOutlineCollection parent, Document doc)
        {
            PdfPage page = null;
            double? top = null;
            if (Destination is XYZExplicitDestination d && d.PageNumber >= 1 && d.PageNumber <= doc.X.PageCount)
            {
                page = doc.X.Pages[d.PageNumber - 1];
                top = d.Top;
            }
            var o = page != null ? parent.Add(Title ?? "", page, Open) : new PdfOutline(Title ?? "", null, Open);
            if (page == null) parent.Add(o);
            else { o.PageDestinationType = PdfPageDestinationType.Xyz; o.Top = top; o.Left = 0; }
            foreach (var c in _children) c.WriteTo(o.Outlines, doc);
        }
    }
}

namespace Aspose.Pdf.Annotations
{
    /// <summary>A destination on a page (1-based) at a position and zoom.</summary>
    public class XYZExplicitDestination
    {
        public XYZExplicitDestination(int pageNumber, double left, double top, double zoom) { PageNumber = pageNumber; Left = left; Top = top; Zoom = zoom; }
        public int PageNumber { get; }
        public double Left { get; }
        public double Top { get; }
        public double Zoom { get; }
    }
}

namespace Aspose.Pdf.Facades
{
    public class PdfFileEditor
    {
        /// <summary>Writes the pages of the first PDF followed by those of the second into the output.</summary>
        public bool Concatenate(Stream firstInputStream, Stream secInputStream, Stream outputStream)
        {
            using var result = new PdfDocument();
            foreach (var input in new[] { firstInputStream, secInputStream })
            {
                using var src = Document.Open(input, PdfDocumentOpenMode.Import);
                foreach (PdfPage page in src.Pages) result.AddPage(page);
            }
            if (result.PageCount == 0) result.AddPage();
            result.Save(outputStream, false);
            outputStream.Position = 0;
            // Returns true whenever it returns; an unreadable input throws from Document.Open
            // instead, unlike Aspose.Pdf, which by default reports failure by returning false.
            return true;
        }
    }
}
