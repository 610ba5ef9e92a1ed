// Stand-in for Aspose.Slides: shapes of a slide (auto shapes with text, tables, picture frames) as live views of
// the slide's OpenXml elements; text paragraphs and portions keep their run properties when edited.
using System.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    public enum NullableBool { NotDefined = -1, False = 0, True = 1 }
    public enum FillType { NotDefined = -1, NoFill = 0, Solid = 1, Gradient = 2, Pattern = 3, Picture = 4, Group = 5 }
    public enum TextAutofitType { NotDefined = -1, None = 0, Normal = 1, Shape = 2 }
    public enum TextUnderlineType { NotDefined = -1, None = 0, Words, Single, Double, Heavy, Dotted, HeavyDotted, Dashed, HeavyDashed, LongDashed, HeavyLongDashed, DotDash, HeavyDotDash, DotDotDash, HeavyDotDotDash, Wavy, HeavyWavy, DoubleWavy }
    public enum BulletType { NotDefined = -1, None = 0, Symbol = 1, Numbered = 2, Picture = 3 }

    public interface IShapeCollection : IEnumerable<IShape>
    {
        int Count { get; }
        IShape this[int index] { get; }
    }

    internal class ShapeCollection : IShapeCollection
    {
        private readonly Slide _slide;
        private readonly Dictionary<OpenXmlElement, IShape> _cache = new();
        internal ShapeCollection(Slide slide) => _slide = slide;
        private List<IShape> All()
        {
            var tree = _slide.Part.Slide.CommonSlideData?.ShapeTree;
            if (tree == null) return new List<IShape>();
            return tree.ChildElements.Where(e => e is P.Shape || e is P.GraphicFrame || e is P.Picture || e is P.GroupShape || e is P.ConnectionShape)
                .Select(e => _cache.TryGetValue(e, out var s) ? s : _cache[e] = Create(e)).ToList();
        }
        /// <summary>
        /// Only top-level shapes are listed. A group becomes a plain Shape with no access to its
        /// members. Connectors and graphic frames holding anything but a table also become plain
        /// Shape, whereas Aspose.Slides gives them their own types, such as GroupShape, Connector
        /// and Chart.
        /// </summary>
        private IShape Create(OpenXmlElement e) => e switch
        {
            P.Shape sh => new AutoShape(_slide, sh),
            P.GraphicFrame gf when gf.Descendants<A.Table>().Any() => new Table(_slide, gf),
            P.Picture pic => new PictureFrame(_slide, pic),
            _ => new Shape(_slide, e)
        };
        public int Count => All().Count;
        public IShape this[int index] => All()[index];
        public IEnumerator<IShape> GetEnumerator() => All().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IShape
    {
        string Name { get; set; }
        string AlternativeText { get; set; }
        float X { get; set; }
        float Y { get; set; }
        float Width { get; set; }
        float Height { get; set; }
        ISlide Slide { get; }
        Presentation Presentation { get; }
    }

    /// <summary>Any shape: name, alternative text and position (points) from its non-visual and transform parts.</summary>
    public class Shape : IShape
    {
        internal readonly OpenXmlElement El;
        private readonly Slide _slide;
        internal Shape(Slide slide, OpenXmlElement x) { _slide = slide; El = x; }
        public ISlide Slide => _slide;
        public Presentation Presentation => _slide.Presentation;
        private P.NonVisualDrawingProperties NvProps => El.Descendants<P.NonVisualDrawingProperties>().FirstOrDefault();
        public string Name { get => NvProps?.Name?.Value ?? ""; set { if (NvProps != null) NvProps.Name = value; } }
        public string AlternativeText { get => NvProps?.Description?.Value ?? ""; set { if (NvProps != null) NvProps.Description = value; } }

        private (Func<long> x, Func<long> y, Func<long> cx, Func<long> cy, Action<long, long, long, long> set) Xfrm()
        {
            if (El is P.GraphicFrame gf)
            {
                var t = gf.Transform ??= new P.Transform(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 0, Cy = 0 });
                return (() => t.Offset?.X ?? 0, () => t.Offset?.Y ?? 0, () => t.Extents?.Cx ?? 0, () => t.Extents?.Cy ?? 0,
                    (x, y, cx, cy) => { t.Offset = new A.Offset { X = x, Y = y }; t.Extents = new A.Extents { Cx = cx, Cy = cy }; });
            }
            var sp = El.Descendants<A.Transform2D>().FirstOrDefault();
            if (sp == null) return (() => 0, () => 0, () => 0, () => 0, (_, _, _, _) => { });
            return (() => sp.Offset?.X ?? 0, () => sp.Offset?.Y ?? 0, () => sp.Extents?.Cx ?? 0, () => sp.Extents?.Cy ?? 0,
                (x, y, cx, cy) => { sp.Offset = new A.Offset { X = x, Y = y }; sp.Extents = new A.Extents { Cx = cx, Cy = cy }; });
        }
        private const float Emu = 12700f;
        private void Set(float? x = null, float? y = null, float? w = null, float? h = null)
        {
            var t = Xfrm();
            t.set((long)((x ?? t.x() / Emu) * Emu), (long)((y ?? t.y() / Emu) * Emu), (long)((w ?? t.cx() / Emu) * Emu), (long)((h ?? t.cy() / Emu) * Emu));
        }
        public float X { get => Xfrm().x() / Emu; set => Set(x: value); }
        public float Y { get => Xfrm().y() / Emu; set => Set(y: value); }
        public float Width { get => Xfrm().cx() / Emu; set => Set(w: value); }
        public float Height { get => Xfrm().cy() / Emu; set => Set(h: value); }
        internal SlidePart SlidePart => _slide.Part;
    }

    public interface IAutoShape : IShape { ITextFrame TextFrame { get; } }

    public class AutoShape : Shape, IAutoShape
    {
        internal AutoShape(Slide slide, P.Shape x) : base(slide, x) { }
        public ITextFrame TextFrame => new TextFrame(((P.Shape)El).TextBody ??= new P.TextBody(new A.BodyProperties(), new A.ListStyle(), new A.Paragraph()));
    }

    public interface ITextFrame
    {
        string Text { get; set; }
        IParagraphCollection Paragraphs { get; }
        ITextFrameFormat TextFrameFormat { get; }
    }

    public interface ITextFrameFormat { TextAutofitType AutofitType { get; set; } }

    internal class TextFrameFormat : ITextFrameFormat
    {
        private readonly OpenXmlCompositeElement _body;
        internal TextFrameFormat(OpenXmlCompositeElement body) => _body = body;
        private A.BodyProperties Props => _body.GetFirstChild<A.BodyProperties>() ?? _body.PrependChild(new A.BodyProperties());
        public TextAutofitType AutofitType
        {
            get => Props.GetFirstChild<A.NormalAutoFit>() != null ? TextAutofitType.Normal : Props.GetFirstChild<A.ShapeAutoFit>() != null ? TextAutofitType.Shape : Props.GetFirstChild<A.NoAutoFit>() != null ? TextAutofitType.None : TextAutofitType.NotDefined;
            set
            {
                Props.RemoveAllChildren<A.NormalAutoFit>(); Props.RemoveAllChildren<A.ShapeAutoFit>(); Props.RemoveAllChildren<A.NoAutoFit>();
                if (value == TextAutofitType.Normal) Props.Append(new A.NormalAutoFit());
                else if (value == TextAutofitType.Shape) Props.Append(new A.ShapeAutoFit());
                else if (value == TextAutofitType.None) Props.Append(new A.NoAutoFit());
            }
        }
    }

    /// <summary>Text of a shape or table cell (a:txBody / p:txBody).</summary>
    public class TextFrame : ITextFrame
    {
        internal readonly OpenXmlCompositeElement Body;
        internal TextFrame(OpenXmlCompositeElement body) => Body = body;
        public IParagraphCollection Paragraphs => new ParagraphCollection(Body);
        public ITextFrameFormat TextFrameFormat => new TextFrameFormat(Body);

        /// <summary>Paragraphs joined by "\r"; setting keeps the first run's format in one paragraph per line.</summary>
        public string Text
        {
            get => string.Join("\r", Body.Elements<A.Paragraph>().Select(p => new Paragraph(p).Text));
            set
            {
                var first = Body.Elements<A.Paragraph>().FirstOrDefault();
                var pPr = first?.ParagraphProperties?.CloneNode(true);
                var rPr = first?.Descendants<A.RunProperties>().FirstOrDefault()?.CloneNode(true) as A.RunProperties;
                var end = first?.GetFirstChild<A.EndParagraphRunProperties>()?.CloneNode(true);
                Body.RemoveAllChildren<A.Paragraph>();
                foreach (var line in (value ?? "").Replace("\r\n", "\r").Split('\r', '\n'))
                {
                    var p = new A.Paragraph();
                    if (pPr != null) p.Append(pPr.CloneNode(true));
                    var run = new A.Run(new A.Text(line));
                    if (rPr != null) run.PrependChild(rPr.CloneNode(true));
                    p.Append(run);
                    if (end != null) p.Append(end.CloneNode(true));
                    Body.Append(p);
                }
            }
        }
    }

    public interface IParagraphCollection : IEnumerable<IParagraph>
    {
        int Count { get; }
        IParagraph this[int index] { get; }
        void Add(IParagraph paragraph);
        void Insert(int index, IParagraph paragraph);
        void Clear();
    }

    internal class ParagraphCollection : IParagraphCollection
    {
        private readonly OpenXmlCompositeElement _body;
        internal ParagraphCollection(OpenXmlCompositeElement body) => _body = body;
        private List<A.Paragraph> All => _body.Elements<A.Paragraph>().ToList();
        public int Count => All.Count;
        public IParagraph this[int index] => new Paragraph(All[index]);
        public void Add(IParagraph paragraph) => Insert(Count, paragraph);
        public void Insert(int index, IParagraph paragraph)
        {
            var x = ((Paragraph)paragraph).Take();
            var all = All;
            if (index < all.Count) all[index].InsertBeforeSelf(x);
            else if (all.Count > 0) all[^1].InsertAfterSelf(x);
            else _body.Append(x);
        }
        public void Clear() => _body.RemoveAllChildren<A.Paragraph>();
        public IEnumerator<IParagraph> GetEnumerator() => All.Select(p => (IParagraph)new Paragraph(p)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IParagraph
    {
        IPortionCollection Portions { get; }
        IParagraphFormat ParagraphFormat { get; }
        string Text { get; set; }
    }

    public class Paragraph : IParagraph
    {
        internal A.Paragraph X;
        public Paragraph() => X = new A.Paragraph();
        internal Paragraph(A.Paragraph x) => X = x;
        internal A.Paragraph Take() => X.Parent == null ? X : X = (A.Paragraph)X.CloneNode(true);
        public IPortionCollection Portions => new PortionCollection(X);
        public IParagraphFormat ParagraphFormat => new ParagraphFormat(X);
        public string Text
        {
            get => string.Concat(X.ChildElements.Select(e => e is A.Run r ? r.Text?.Text : e is A.Break ? "\v" : e is A.Field f ? f.Text?.Text : ""));
            set { var rPr = X.Descendants<A.RunProperties>().FirstOrDefault()?.CloneNode(true); X.RemoveAllChildren<A.Run>(); var run = new A.Run(new A.Text(value ?? "")); if (rPr != null) run.PrependChild(rPr); Insert(run, null); }
        }
        internal void Insert(A.Run run, A.Run before)
        {
            if (before != null) { before.InsertBeforeSelf(run); return; }
            var end = X.GetFirstChild<A.EndParagraphRunProperties>();
            if (end != null) end.InsertBeforeSelf(run); else X.Append(run);
        }
    }

    public interface IParagraphFormat
    {
        float MarginLeft { get; set; }
        float MarginRight { get; set; }
        float Indent { get; set; }
        IBulletFormat Bullet { get; }
    }

    public interface IBulletFormat { BulletType Type { get; set; } }

    internal class ParagraphFormat : IParagraphFormat, IBulletFormat
    {
        private readonly A.Paragraph _p;
        internal ParagraphFormat(A.Paragraph p) => _p = p;
        private A.ParagraphProperties Props => _p.ParagraphProperties ??= new A.ParagraphProperties();
        public float MarginLeft { get => (Props.LeftMargin?.Value ?? 0) / 12700f; set => Props.LeftMargin = (int)(value * 12700); }
        public float MarginRight { get => (Props.RightMargin?.Value ?? 0) / 12700f; set => Props.RightMargin = (int)(value * 12700); }
        public float Indent { get => (Props.Indent?.Value ?? 0) / 12700f; set => Props.Indent = (int)(value * 12700); }
        public IBulletFormat Bullet => this;
        public BulletType Type
        {
            // Picture bullets are not recognised here, though Aspose.Slides supports them. Setting
            // Picture only removes the current bullet. Numbered bullets are always written as
            // Arabic with a period, and symbol bullets always as a round dot.
            get => Props.GetFirstChild<A.AutoNumberedBullet>() != null ? BulletType.Numbered : Props.GetFirstChild<A.CharacterBullet>() != null ? BulletType.Symbol : Props.GetFirstChild<A.NoBullet>() != null ? BulletType.None : BulletType.NotDefined;
            set
            {
                Props.RemoveAllChildren<A.AutoNumberedBullet>(); Props.RemoveAllChildren<A.CharacterBullet>(); Props.RemoveAllChildren<A.NoBullet>();
                if (value == BulletType.Numbered) Props.Append(new A.AutoNumberedBullet { Type = A.TextAutoNumberSchemeValues.ArabicPeriod });
                else if (value == BulletType.Symbol) Props.Append(new A.CharacterBullet { Char = "•" });
                else if (value == BulletType.None) Props.Append(new A.NoBullet());
            }
        }
    }

    public interface IPortionCollection : IEnumerable<IPortion>
    {
        int Count { get; }
        IPortion this[int index] { get; }
        int IndexOf(IPortion portion);
        void Add(IPortion portion);
        void Insert(int index, IPortion portion);
        bool Remove(IPortion portion);
        void RemoveAt(int index);
        void Clear();
    }

    internal class PortionCollection : IPortionCollection
    {
        private readonly A.Paragraph _p;
        internal PortionCollection(A.Paragraph p) => _p = p;
        private List<A.Run> All => _p.Elements<A.Run>().ToList();
        public int Count => All.Count;
        public IPortion this[int index] => new Portion(All[index]);
        public int IndexOf(IPortion portion) => All.IndexOf(((Portion)portion).X);
        public void Add(IPortion portion) => Insert(Count, portion);
        public void Insert(int index, IPortion portion)
        {
            var run = ((Portion)portion).Take();
            var all = All;
            new Paragraph(_p).Insert(run, index < all.Count ? all[index] : null);
        }
        public bool Remove(IPortion portion) { var x = ((Portion)portion).X; if (x.Parent != _p) return false; x.Remove(); return true; }
        public void RemoveAt(int index) => All[index].Remove();
        public void Clear() => _p.RemoveAllChildren<A.Run>();
        public IEnumerator<IPortion> GetEnumerator() => All.Select(r => (IPortion)new Portion(r)).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IPortion
    {
        string Text { get; set; }
        IPortionFormat PortionFormat { get; }
    }

    /// <summary>A text run; a copy made from another portion keeps its format.</summary>
    public class Portion : IPortion
    {
        internal A.Run X;
        public Portion() => X = new A.Run(new A.RunProperties(), new A.Text(""));
        public Portion(string text) : this() => Text = text;
        public Portion(IPortion source) => X = (A.Run)((Portion)source).X.CloneNode(true);
        internal Portion(A.Run x) => X = x;
        internal A.Run Take() => X.Parent == null ? X : X = (A.Run)X.CloneNode(true);
        public string Text
        {
            get => X.Text?.Text ?? "";
            set { if (X.Text == null) X.Append(new A.Text()); X.Text.Text = value ?? ""; }
        }
        public IPortionFormat PortionFormat => new PortionFormat(X.RunProperties ??= new A.RunProperties());
    }

    public class FontData
    {
        public FontData(string fontName) => FontName = fontName;
        public string FontName { get; }
    }

    public interface IPortionFormat
    {
        NullableBool FontBold { get; set; }
        NullableBool FontItalic { get; set; }
        TextUnderlineType FontUnderline { get; set; }
        float FontHeight { get; set; }
        float Escapement { get; set; }
        FontData LatinFont { get; set; }
        IFillFormat FillFormat { get; }
    }

    internal class PortionFormat : IPortionFormat
    {
        private readonly A.RunProperties _r;
        internal PortionFormat(A.RunProperties r) => _r = r;
        public NullableBool FontBold { get => _r.Bold == null ? NullableBool.NotDefined : _r.Bold.Value ? NullableBool.True : NullableBool.False; set => _r.Bold = value == NullableBool.NotDefined ? null : value == NullableBool.True; }
        public NullableBool FontItalic { get => _r.Italic == null ? NullableBool.NotDefined : _r.Italic.Value ? NullableBool.True : NullableBool.False; set => _r.Italic = value == NullableBool.NotDefined ? null : value == NullableBool.True; }
        public TextUnderlineType FontUnderline
        {
            // Only None, Single and Double are told apart. Any other stored underline reads as
            // Single, and setting any other style writes Single, whereas Aspose.Slides keeps each
            // underline style.
            get => _r.Underline == null ? TextUnderlineType.NotDefined : _r.Underline.Value == A.TextUnderlineValues.Single ? TextUnderlineType.Single : _r.Underline.Value == A.TextUnderlineValues.Double ? TextUnderlineType.Double : _r.Underline.Value == A.TextUnderlineValues.None ? TextUnderlineType.None : TextUnderlineType.Single;
            set => _r.Underline = value switch { TextUnderlineType.NotDefined => null, TextUnderlineType.None => A.TextUnderlineValues.None, TextUnderlineType.Double => A.TextUnderlineValues.Double, _ => A.TextUnderlineValues.Single };
        }
        /// <summary>Font size in points (stored in hundredths).</summary>
        public float FontHeight { get => (_r.FontSize?.Value ?? 1800) / 100f; set => _r.FontSize = (int)(value * 100); }
        /// <summary>Baseline shift in percent (stored in thousandths).</summary>
        public float Escapement { get => (_r.Baseline?.Value ?? 0) / 1000f; set => _r.Baseline = (int)(value * 1000); }
        public FontData LatinFont
        {
            get => _r.GetFirstChild<A.LatinFont>() is { } f ? new FontData(f.Typeface) : null;
            set
            {
                _r.RemoveAllChildren<A.LatinFont>();
                if (value == null) return;
                var font = new A.LatinFont { Typeface = value.FontName };
                // latin comes after the fill and effect elements
                var after = _r.ChildElements.LastOrDefault(e => e is A.Outline || e is A.NoFill || e is A.SolidFill || e is A.GradientFill || e is A.BlipFill || e is A.PatternFill || e is A.GroupFill || e is A.EffectList || e is A.EffectDag || e is A.Highlight || e is A.UnderlineFollowsText || e is A.Underline || e is A.UnderlineFillText || e is A.UnderlineFill);
                if (after != null) after.InsertAfterSelf(font); else _r.PrependChild(font);
            }
        }
        public IFillFormat FillFormat => new FillFormat(_r);
    }

    public interface IFillFormat
    {
        FillType FillType { get; set; }
        IColorFormat SolidFillColor { get; }
    }

    public interface IColorFormat { Color Color { get; set; } }

    /// <summary>Text fill of a run: solid colour (a:solidFill/a:srgbClr) or none.</summary>
    internal class FillFormat : IFillFormat, IColorFormat
    {
        private readonly A.RunProperties _r;
        internal FillFormat(A.RunProperties r) => _r = r;
        public FillType FillType
        {
            // Only solid fill and no fill are recognised here, though Aspose.Slides also handles
            // gradient, pattern and picture fills. Such fills read as NotDefined. Setting one of
            // those types removes any solid fill or no fill without adding anything.
            get => _r.GetFirstChild<A.SolidFill>() != null ? FillType.Solid : _r.GetFirstChild<A.NoFill>() != null ? FillType.NoFill : FillType.NotDefined;
            set
            {
                if (value == FillType.Solid && _r.GetFirstChild<A.SolidFill>() != null) return;
                _r.RemoveAllChildren<A.SolidFill>(); _r.RemoveAllChildren<A.NoFill>();
                OpenXmlElement fill = value == FillType.Solid ? new A.SolidFill(new A.RgbColorModelHex { Val = "000000" }) : value == FillType.NoFill ? new A.NoFill() : null;
                if (fill == null) return;
                var ln = _r.GetFirstChild<A.Outline>();
                if (ln != null) ln.InsertAfterSelf(fill); else _r.PrependChild(fill);
            }
        }
        public IColorFormat SolidFillColor => this;
        public Color Color
        {
            get
            {
                var hex = _r.GetFirstChild<A.SolidFill>()?.GetFirstChild<A.RgbColorModelHex>()?.Val?.Value;
                return hex == null ? Color.Empty : Color.FromArgb(255, Convert.ToInt32(hex.Substring(0, 2), 16), Convert.ToInt32(hex.Substring(2, 2), 16), Convert.ToInt32(hex.Substring(4, 2), 16));
            }
            set
            {
                FillType = FillType.Solid;
                var fill = _r.GetFirstChild<A.SolidFill>();
                fill.RemoveAllChildren();
                fill.Append(new A.RgbColorModelHex { Val = $"{value.R:X2}{value.G:X2}{value.B:X2}" });
            }
        }
    }
}
