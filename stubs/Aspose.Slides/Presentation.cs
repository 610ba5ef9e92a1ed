// Stand-in for Aspose.Slides: a presentation opened from pptx and edited in place through
// DocumentFormat.OpenXml (slides cloned, reordered and removed, slide tags); saved as pptx, or as PDF (Pdf.cs).
using DocumentFormat.OpenXml.Packaging;
using P = DocumentFormat.OpenXml.Presentation;
using Aspose.Slides.Export;

namespace Aspose.Slides
{
    public class License
    {
        /// <summary>
        /// Does nothing in this stub, while Aspose.Slides reads the license and applies it.
        /// </summary>
        public void SetLicense(string file) { }
        public void SetLicense(Stream stream) { }
    }

    public class Presentation : IDisposable
    {
        private readonly MemoryStream _data = new();
        internal readonly PresentationDocument Doc;
        internal PresentationPart Part => Doc.PresentationPart;
        public SlideCollection Slides { get; }
        public ImageCollection Images { get; } = new ImageCollection();

        public Presentation(string file) : this(File.OpenRead(file), true) { }
        public Presentation(Stream stream) : this(stream, false) { }
        private Presentation(Stream stream, bool close)
        {
            stream.CopyTo(_data);
            if (close) stream.Dispose();
            _data.Position = 0;
            Doc = PresentationDocument.Open(_data, true);
            Slides = new SlideCollection(this);
        }

        public int FirstSlideNumber
        {
            get => Part.Presentation.FirstSlideNum?.Value ?? 1;
            set => Part.Presentation.FirstSlideNum = value;
        }

        /// <summary>Slide size in points.</summary>
        public System.Drawing.SizeF SlideSize => new((Part.Presentation.SlideSize?.Cx?.Value ?? 9144000) / 12700f, (Part.Presentation.SlideSize?.Cy?.Value ?? 6858000) / 12700f);

        public void Save(string file, SaveFormat format) { using var fs = File.Create(file); Save(fs, format); }
        public void Save(Stream stream, SaveFormat format) => Save(stream, format, null);
        /// <summary>
        /// Only Pdf is converted here. Every other format writes the pptx package as it is, and the
        /// options are never read, whereas Aspose.Slides writes the requested format and applies
        /// the options.
        /// </summary>
        public void Save(Stream stream, SaveFormat format, ISaveOptions options)
        {
            if (format == SaveFormat.Pdf) { PdfWriter.Write(this, stream); return; }
            WriteCopy(stream);
        }

        private void WriteCopy(Stream stream)
        {
            using var ms = new MemoryStream();
            using (Doc.Clone(ms, true)) { }
            ms.Position = 0;
            ms.CopyTo(stream);
        }

        public void Dispose() => Doc.Dispose();
    }

    public class SlideCollection : IEnumerable<ISlide>
    {
        private readonly Presentation _pres;
        private readonly Dictionary<SlidePart, Slide> _slides = new();
        internal SlideCollection(Presentation pres) => _pres = pres;
        private P.SlideIdList IdList => _pres.Part.Presentation.SlideIdList ??= new P.SlideIdList();

        private List<P.SlideId> Ids => IdList.Elements<P.SlideId>().ToList();
        internal Slide Wrap(P.SlideId id)
        {
            var part = (SlidePart)_pres.Part.GetPartById(id.RelationshipId);
            return _slides.TryGetValue(part, out var s) ? s : _slides[part] = new Slide(_pres, part);
        }
        internal int IndexOf(Slide slide) => Ids.FindIndex(id => _pres.Part.GetPartById(id.RelationshipId) == slide.Part);
        internal uint IdOf(Slide slide) => Ids.First(id => _pres.Part.GetPartById(id.RelationshipId) == slide.Part).Id.Value;

        public int Count => Ids.Count;
        public ISlide this[int index] => Wrap(Ids[index]);

        /// <summary>Appends a copy of the slide (its shapes, layout, pictures and tags) at the end.</summary>
        public ISlide AddClone(ISlide sourceSlide)
        {
            var src = ((Slide)sourceSlide).Part;
            var part = _pres.Part.AddNewPart<SlidePart>();
            using (var s = src.GetStream()) part.FeedData(s);
            foreach (var rel in src.Parts)
            {
                if (rel.OpenXmlPart is NotesSlidePart) continue;
                if (rel.OpenXmlPart is UserDefinedTagsPart tags)
                {
                    var copy = part.AddNewPart<UserDefinedTagsPart>(rel.RelationshipId);
                    using var ts = tags.GetStream();
                    copy.FeedData(ts);
                }
                else part.AddPart(rel.OpenXmlPart, rel.RelationshipId);
            }
            foreach (var ext in src.ExternalRelationships) part.AddExternalRelationship(ext.RelationshipType, ext.Uri, ext.Id);
            foreach (var link in src.HyperlinkRelationships) part.AddHyperlinkRelationship(link.Uri, link.IsExternal, link.Id);
            uint next = Math.Max(256, Ids.Select(i => i.Id.Value).DefaultIfEmpty(255u).Max() + 1);
            IdList.Append(new P.SlideId { Id = next, RelationshipId = _pres.Part.GetIdOfPart(part) });
            return Wrap(IdList.Elements<P.SlideId>().Last());
        }

        public void Remove(ISlide slide)
        {
            var s = (Slide)slide;
            var id = Ids.FirstOrDefault(i => _pres.Part.GetPartById(i.RelationshipId) == s.Part);
            if (id == null) return;
            id.Remove();
            _slides.Remove(s.Part);
            _pres.Part.DeletePart(s.Part);
        }

        public void RemoveAt(int index) => Remove(this[index]);

        /// <summary>Moves the slide to the 0-based position.</summary>
        public void Reorder(int index, ISlide slide)
        {
            var id = Ids.First(i => _pres.Part.GetPartById(i.RelationshipId) == ((Slide)slide).Part);
            id.Remove();
            var rest = Ids;
            if (index >= rest.Count) IdList.Append(id); else rest[index].InsertBeforeSelf(id);
        }

        /// <summary>Places the slides one after another from the 0-based position.</summary>
        public void Reorder(int index, params ISlide[] slides)
        {
            for (int i = 0; i < slides.Length; i++) Reorder(index + i, slides[i]);
        }

        public IEnumerator<ISlide> GetEnumerator() => Ids.Select(i => (ISlide)Wrap(i)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface ISlide
    {
        int SlideNumber { get; }
        uint SlideId { get; }
        IShapeCollection Shapes { get; }
        ICustomData CustomData { get; }
        Presentation Presentation { get; }
    }

    public class Slide : ISlide
    {
        internal readonly SlidePart Part;
        internal Slide(Presentation pres, SlidePart part)
        {
            Presentation = pres; Part = part;
            Shapes = new ShapeCollection(this);
            CustomData = new CustomData(this);
        }
        public Presentation Presentation { get; }
        public int SlideNumber => Presentation.Slides.IndexOf(this) + Presentation.FirstSlideNumber;
        public uint SlideId => Presentation.Slides.IdOf(this);
        public IShapeCollection Shapes { get; }
        public ICustomData CustomData { get; }
    }

    public interface ICustomData { ITagCollection Tags { get; } }
    internal class CustomData : ICustomData
    {
        internal CustomData(Slide slide) => Tags = new TagCollection(slide);
        public ITagCollection Tags { get; }
    }

    public interface ITagCollection
    {
        int Count { get; }
        string this[string name] { get; set; }
        int Add(string name, string value);
        void Remove(string name);
    }

    /// <summary>Slide tags, kept in the slide's tag list part (p:custDataLst / p:tagLst).</summary>
    internal class TagCollection : ITagCollection
    {
        private readonly Slide _slide;
        internal TagCollection(Slide slide) => _slide = slide;

        private P.TagList List(bool create)
        {
            var slide = _slide.Part.Slide;
            var cust = slide.CommonSlideData?.CustomerDataList;
            var tagsRef = cust?.GetFirstChild<P.CustomerDataTags>();
            if (tagsRef?.Id != null && _slide.Part.GetPartById(tagsRef.Id) is UserDefinedTagsPart existing)
                return existing.TagList ??= new P.TagList();
            if (!create) return null;
            var part = _slide.Part.AddNewPart<UserDefinedTagsPart>();
            part.TagList = new P.TagList();
            if (cust == null)
            {
                cust = new P.CustomerDataList();
                var csd = slide.CommonSlideData;
                var ext = csd.GetFirstChild<P.CommonSlideDataExtensionList>();
                if (ext != null) ext.InsertBeforeSelf(cust); else csd.Append(cust);
            }
            cust.Append(new P.CustomerDataTags { Id = _slide.Part.GetIdOfPart(part) });
            return part.TagList;
        }

        public int Count => List(false)?.Elements<P.Tag>().Count() ?? 0;
        public string this[string name]
        {
            get => List(false)?.Elements<P.Tag>().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))?.Val?.Value;
            set => Add(name, value);
        }
        public int Add(string name, string value)
        {
            var list = List(true);
            var tag = list.Elements<P.Tag>().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (tag == null) list.Append(tag = new P.Tag { Name = name });
            tag.Val = value ?? "";
            return list.Elements<P.Tag>().ToList().IndexOf(tag);
        }
        public void Remove(string name) => List(false)?.Elements<P.Tag>().Where(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(t => t.Remove());
    }
}

namespace Aspose.Slides.Export
{
    public enum SaveFormat { Ppt, Pdf, Xps, Pptx, Ppsx, Tiff, Odp, Pptm, Ppsm, Potx, Potm, Html, Swf, Emf, Xml }
    public interface ISaveOptions { }
    public class PdfOptions : ISaveOptions
    {
        public bool SaveMetafilesAsPng { get; set; }
        public bool BestImagesCompressionRatio { get; set; }
        public int SufficientResolution { get; set; }
        public byte JpegQuality { get; set; }
        public bool EmbedFullFonts { get; set; }
    }
}

namespace Aspose.Slides.Animation
{
    /// <summary>
    /// Only three effect types exist here, while Aspose.Slides defines many more.
    /// </summary>
    public enum EffectType { Appear, Fade, Fly }
}
