// Stand-in for Aspose.Cells: Workbook on top of ClosedXML (load and save xlsx), with the stand-in's own
// formula evaluator (Evaluator.cs); formula results go into the saved file as cached values.
using ClosedXML.Excel;
using Aspose.Cells.Properties;
using Aspose.Cells.Rendering;

namespace Aspose.Cells
{
    public class Workbook : IDisposable
    {
        internal XLWorkbook X;
        public WorksheetCollection Worksheets { get; }
        public CustomDocumentPropertyCollection CustomDocumentProperties { get; }
        public WorkbookSettings Settings { get; } = new WorkbookSettings();
        public string FileName { get; set; }
        public bool HasMacro { get; private set; }
        public CustomXmlPartCollection CustomXmlParts { get; } = new CustomXmlPartCollection();

        public Workbook() : this(new XLWorkbook()) { X.AddWorksheet("Sheet1"); Worksheets.Reload(); }
        public Workbook(string file) : this(file, null) { }
        /// <summary>
        /// HasMacro is decided only by the .xlsm file extension and is always false when loading
        /// from a stream. Aspose.Cells instead checks whether the file holds a VBA project.
        /// </summary>
        public Workbook(string file, LoadOptions options) : this(File.ReadAllBytes(file)) { FileName = file; HasMacro = file.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase); }
        public Workbook(Stream stream) : this(stream, null) { }
        /// <summary>
        /// The LoadOptions argument is ignored by every constructor in this stub, unlike in
        /// Aspose.Cells.
        /// </summary>
        public Workbook(Stream stream, LoadOptions options) : this(ReadAll(stream)) { }

        private Workbook(byte[] bytes) : this(new XLWorkbook(new MemoryStream(bytes))) => Output.ReadExtras(this, bytes);

        private static byte[] ReadAll(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private Workbook(XLWorkbook x)
        {
            X = x;
            Worksheets = new WorksheetCollection(this);
            CustomDocumentProperties = new CustomDocumentPropertyCollection(x);
        }

        public void Save(string file) => Save(file, SaveFormatOf(file));
        public void Save(string file, SaveFormat format) { using var fs = File.Create(file); Save(fs, format); }
        public void Save(string file, SaveOptions options) { using var fs = File.Create(file); Save(fs, options); }
        public void Save(Stream stream, SaveOptions options)
        {
            if (options is HtmlSaveOptions html) Output.WriteHtml(this, stream, html);
            else if (options is PdfSaveOptions) PdfOutput.Write(this, stream);
            else Save(stream, options?.SaveFormat ?? SaveFormat.Xlsx);
        }

        public void Save(Stream stream, SaveFormat format)
        {
            switch (format)
            {
                case SaveFormat.Pdf: PdfOutput.Write(this, stream); break;
                case SaveFormat.Html: Output.WriteHtml(this, stream, new HtmlSaveOptions()); break;
                case SaveFormat.Csv: Output.WriteCsv(Worksheets[Worksheets.ActiveSheetIndex], stream); break;
                default: Output.WriteXlsx(this, stream); break;
            }
        }

        private static SaveFormat SaveFormatOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".pdf" => SaveFormat.Pdf,
            ".html" or ".htm" => SaveFormat.Html,
            ".csv" => SaveFormat.Csv,
            ".xlsm" => SaveFormat.Xlsm,
            _ => SaveFormat.Xlsx
        };

        public void CalculateFormula() => CalculateFormula(new CalculationOptions());
        public void CalculateFormula(CalculationOptions options) => new Evaluator(this, options).CalculateAll(null);
        /// <summary>Recalculates the array formulas (the ones a dynamic array spills from).</summary>
        public bool RefreshDynamicArrayFormulas(bool calculate, CalculationOptions options)
        {
            // This always returns true, and when calculate is false nothing is done at all.
            if (calculate) new Evaluator(this, options).CalculateAll(null, true);
            return true;
        }

        public DataSorter DataSorter { get; } = new DataSorter(null);
        public Style CreateStyle() => new Style();
        public Style DefaultStyle => Style.From(X.Style);
        /// <summary>External links are not followed by this stand-in: their cached values stay.</summary>
        public void UpdateLinkedDataSource(Workbook[] books) { }
        /// <summary>Appends copies of the other workbook's sheets, with their values and custom properties; a
        /// name that is taken gets a " (n)" suffix.</summary>
        public void Combine(Workbook secondWorkbook)
        {
            foreach (var src in secondWorkbook.Worksheets)
            {
                var name = src.Name;
                for (int n = 2; Worksheets[name] != null; n++) name = $"{(src.Name.Length > 26 ? src.Name.Substring(0, 26) : src.Name)} ({n})";
                var copy = Worksheets.Append(src.X.CopyTo(X, name));
                copy.CopyResults(src);
                foreach (var p in src.CustomProperties) copy.CustomProperties.Add(p.Name, p.Value);
            }
        }
        /// <summary>The file's named cell styles (number format, bold font, solid fill), read when it is loaded.</summary>
        internal Dictionary<string, Style> NamedStyles { get; } = new();
        public Style GetNamedStyle(string name) => name != null && NamedStyles.TryGetValue(name, out var style) ? style : null;
        public void Copy(Workbook source)
        {
            using var ms = new MemoryStream();
            source.Save(ms, SaveFormat.Xlsx);
            ms.Position = 0;
            X = new XLWorkbook(ms);
            Worksheets.Reload();
        }

        public void Dispose() => X?.Dispose();
    }

    public class WorkbookSettings
    {
    }

    public class FormulaSettings
    {
        public bool EnableCalculationChain { get; set; }
        public bool CalculateOnOpen { get; set; }
        public bool ForceFullCalculation { get; set; }
    }

    public class CustomXmlPart { public string ID { get; set; } public byte[] Data { get; set; } }
    public class CustomXmlPartCollection : List<CustomXmlPart> { }

    public class License
    {
        /// <summary>
        /// Both overloads accept any argument and do nothing, whereas Aspose.Cells reads the
        /// license from the file or stream and applies it.
        /// </summary>
        public void SetLicense(string file) { }
        public void SetLicense(Stream stream) { }
    }
}
