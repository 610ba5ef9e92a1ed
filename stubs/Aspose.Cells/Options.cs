// Stand-in for Aspose.Cells: load and save options and page setup.
using ClosedXML.Excel;

namespace Aspose.Cells
{
    /// <summary>
    /// These members are numbered in order from 0, unlike Aspose.Cells, whose SaveFormat values are
    /// not consecutive, so a format stored or cast as a number does not carry over between the two.
    /// </summary>
    public enum SaveFormat { Auto, Csv, Xlsx, Xlsm, Xltx, Xltm, Xlsb, Xls, Pdf, Html, TabDelimited, Ods, Xps, Png, Jpg, Svg, Pptx, Docx, Json }
    public enum LoadFormat { Auto, Csv, Xlsx, Xlsm, Xls, Html, TabDelimited, Ods }
    public enum PageOrientationType { Landscape, Portrait }
    public enum PrintingPageType { Default, IgnoreBlank, IgnoreStyle }

    public class LoadOptions
    {
        public LoadOptions() { }
        public LoadOptions(LoadFormat format) { LoadFormat = format; }
        public LoadFormat LoadFormat { get; set; }
        public string Password { get; set; }
    }

    public abstract class SaveOptions
    {
        public SaveFormat SaveFormat { get; protected set; }
    }

    public class PdfSaveOptions : SaveOptions
    {
        public PdfSaveOptions() { SaveFormat = SaveFormat.Pdf; }
        public bool AllColumnsInOnePagePerSheet { get; set; }
        public bool CalculateFormula { get; set; }
        public PrintingPageType PrintingPageType { get; set; }
    }

    /// <summary>What an HTML export writes of each cell; the stand-in's HTML writer writes values and styles whatever is set.</summary>
    [Flags]
    public enum HtmlExportDataOptions { None = 0, Value = 1, Style = 2, All = 0xFF }

    public class HtmlSaveOptions : SaveOptions
    {
        public HtmlSaveOptions() { SaveFormat = SaveFormat.Html; }
        public HtmlSaveOptions(SaveFormat format) { SaveFormat = format; }
        public bool ExcludeUnusedStyles { get; set; }
        public bool ExportDocumentProperties { get; set; }
        public bool ExportFormula { get; set; }
        public bool ExportPrintAreaOnly { get; set; }
        public bool ExportWorksheetProperties { get; set; }
        public bool ExportSimilarBorderStyle { get; set; }
        public bool ExportImagesAsBase64 { get; set; }
        public bool PresentationPreference { get; set; }
        public bool ExportActiveWorksheetOnly { get; set; }
        public HtmlExportDataOptions ExportDataOptions { get; set; }
        public bool ExportFrameScriptsAndProperties { get; set; }
        public bool SaveAsSingleFile { get; set; }
        public CellArea ExportArea { get; set; }
    }

    public class PageSetup
    {
        private readonly Worksheet _ws;
        internal PageSetup(Worksheet ws) => _ws = ws;
        private IXLPageSetup X => _ws.X.PageSetup;
        private const double CmPerInch = 2.54;

        /// <summary>The print area as A1 text ("A1:D20"), or null when none is set.</summary>
        public string PrintArea
        {
            get
            {
                var areas = X.PrintAreas.Select(r => r.RangeAddress.ToStringRelative(false)).ToList();
                return areas.Count == 0 ? null : string.Join(",", areas);
            }
            set
            {
                X.PrintAreas.Clear();
                if (string.IsNullOrEmpty(value)) return;
                foreach (var part in value.Split(','))
                {
                    var a = part.Contains('!') ? part.Substring(part.LastIndexOf('!') + 1) : part;
                    X.PrintAreas.Add(a.Replace("$", ""));
                }
            }
        }
        /// <summary>Rows repeated on each printed page, as "1:3" or "$1:$3".</summary>
        public string PrintTitleRows
        {
            get => X.FirstRowToRepeatAtTop > 0 ? $"${X.FirstRowToRepeatAtTop}:${X.LastRowToRepeatAtTop}" : null;
            set
            {
                var parts = (value ?? "").Replace("$", "").Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out var first) && int.TryParse(parts[1], out var last)) X.SetRowsToRepeatAtTop(first, last);
            }
        }
        public PageOrientationType Orientation
        {
            get => X.PageOrientation == XLPageOrientation.Landscape ? PageOrientationType.Landscape : PageOrientationType.Portrait;
            set => X.PageOrientation = value == PageOrientationType.Landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        }
        public int FitToPagesWide { get => X.PagesWide; set => X.PagesWide = value; }
        public int FitToPagesTall { get => X.PagesTall; set => X.PagesTall = value; }
        /// <summary>Margins in centimetres.</summary>
        public double TopMargin { get => X.Margins.Top * CmPerInch; set => X.Margins.Top = value / CmPerInch; }
        public double BottomMargin { get => X.Margins.Bottom * CmPerInch; set => X.Margins.Bottom = value / CmPerInch; }
        public double LeftMargin { get => X.Margins.Left * CmPerInch; set => X.Margins.Left = value / CmPerInch; }
        public double RightMargin { get => X.Margins.Right * CmPerInch; set => X.Margins.Right = value / CmPerInch; }
    }
}
