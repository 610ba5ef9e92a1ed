// Stand-in for Aspose.Pdf: PDFsharp needs a font source off Windows; this one takes a TrueType font found in
// the usual system font folders (DejaVu Sans or Liberation Sans first) for every family asked for.
using PdfSharp.Fonts;

namespace Aspose.Pdf
{
    internal class FontResolver : IFontResolver
    {
        internal const string Family = "DejaVu Sans";
        private static readonly object Lock = new();
        private byte[] _regular, _bold;

        internal static void Ensure()
        {
            lock (Lock)
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontResolver();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo(bold ? "bold" : "regular");

        public byte[] GetFont(string faceName)
        {
            if (faceName == "bold") return _bold ??= Load(new[] { "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf" }) ?? GetFont("regular");
            return _regular ??= Load(new[] { "DejaVuSans.ttf", "LiberationSans-Regular.ttf", "Arial.ttf", "arial.ttf" })
                ?? throw new InvalidOperationException("No TrueType font found in the system font folders.");
        }

        private static byte[] Load(string[] names)
        {
            var dirs = new[] { "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }
                .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).ToList();
            foreach (var name in names)
                foreach (var d in dirs)
                {
                    var f = Directory.EnumerateFiles(d, name, SearchOption.AllDirectories).FirstOrDefault();
                    if (f != null) return File.ReadAllBytes(f);
                }
            return null;
        }
    }
}
