// Stand-in for Aspose.Cells: load and save options and page setup.
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum SaveFormat { Auto, Csv, Xlsx, Xlsm, Xltx, Xltm, Xlsb, Xls, Pdf, Html, TabDelimited, Ods, Xps, Png, Jpg, Svg, Pptx, Docx, Json }
    public enum LoadFormat { Auto, Csv, Xlsx, Xlsm, Xls, Html, TabDelimited, Ods }
    public enum PageOrientationType { Landscape, Portrait }
    public enum PrintingPageType { Default, IgnoreBlank, IgnoreStyle }
    public enum HtmlCrossType { Default, MSExport, Cross, FitToCell }

    public class LoadOptions
    {
        public LoadOptions() { }
        public LoadOptions(LoadFormat format) { LoadFormat = format; }
        public LoadFormat LoadFormat { get; set; }
        public string Password { get; set; }
        public bool ParsingFormulaOnOpen { get; set; } = true;
        public bool CheckExcelRestriction { get; set; }
        public object LoadFilter { get; set; }
        public bool KeepUnparsedData { get; set; }
    }

    public abstract class SaveOptions
    {
        public SaveFormat SaveFormat { get; protected set; }
        public bool ClearData { get; set; }
        public bool RefreshChartCache { get; set; }
        public bool ValidateMergedAreas { get; set; }
        public bool MergeAreas { get; set; }
        public bool UpdateSmartArt { get; set; }
        public bool SortNames { get; set; }
        public bool CreateDirectory { get; set; }
    }

    public class OoxmlSaveOptions : SaveOptions
    {
        public OoxmlSaveOptions() { SaveFormat = SaveFormat.Xlsx; }
        public OoxmlSaveOptions(SaveFormat format) { SaveFormat = format; }
        public bool ExportCellName { get; set; }
    }

    public class XlsSaveOptions : SaveOptions { public XlsSaveOptions() { SaveFormat = SaveFormat.Xlsx; } }

    public class PdfSaveOptions : SaveOptions
    {
        public PdfSaveOptions() { SaveFormat = SaveFormat.Pdf; }
        public bool OnePagePerSheet { get; set; }
        public bool AllColumnsInOnePagePerSheet { get; set; }
        public bool CalculateFormula { get; set; }
        public PrintingPageType PrintingPageType { get; set; }
    }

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
        public CellArea ExportArea { get; set; }
        public bool ExportHiddenWorksheet { get; set; } = true;
        public bool ExportGridLines { get; set; }
        public bool ExportBogusRowData { get; set; }
        public bool ExportFrameScriptsAndProperties { get; set; }
        public bool ExportWorkbookProperties { get; set; }
        public bool ExportDataOptions { get; set; }
        public bool ExportRowColumnHeadings { get; set; }
        public bool ExportHeadings { get; set; }
        public bool DisableDownlevelRevealedComments { get; set; }
        public bool IsExpImageToTempDir { get; set; }
        public bool ExportExtraHeadings { get; set; }
        public bool IsExportComments { get; set; }
        public bool ParseHtmlTagInCell { get; set; }
        public bool HtmlVersion { get; set; }
        public string CellCssPrefix { get; set; }
        public string TableCssId { get; set; }
        public bool IsFullPathLink { get; set; }
        public HtmlCrossType HtmlCrossStringType { get; set; }
        public HtmlHiddenColDisplayType HiddenColDisplayType { get; set; }
        public HtmlHiddenRowDisplayType HiddenRowDisplayType { get; set; }
        public string Encoding { get; set; }
        public string AttachedFilesDirectory { get; set; }
        public string AttachedFilesUrlPrefix { get; set; }
    }
    public enum HtmlHiddenColDisplayType { Hidden, Remove }
    public enum HtmlHiddenRowDisplayType { Hidden, Remove }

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
        public string PrintTitleRows { get; set; }
        public string PrintTitleColumns { get; set; }
        public PageOrientationType Orientation
        {
            get => X.PageOrientation == XLPageOrientation.Landscape ? PageOrientationType.Landscape : PageOrientationType.Portrait;
            set => X.PageOrientation = value == PageOrientationType.Landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        }
        public int FitToPagesWide { get => X.PagesWide; set => X.PagesWide = value; }
        public int FitToPagesTall { get => X.PagesTall; set => X.PagesTall = value; }
        public int Zoom { get => X.Scale; set => X.Scale = value; }
        public bool IsPercentScale { get; set; } = true;
        public bool CenterHorizontally { get => X.CenterHorizontally; set => X.CenterHorizontally = value; }
        public bool CenterVertically { get => X.CenterVertically; set => X.CenterVertically = value; }
        public bool PrintGridlines { get => X.ShowGridlines; set => X.ShowGridlines = value; }
        public bool PrintHeadings { get => X.ShowRowAndColumnHeadings; set => X.ShowRowAndColumnHeadings = value; }
        public bool BlackAndWhite { get => X.BlackAndWhite; set => X.BlackAndWhite = value; }
        /// <summary>Margins in centimetres.</summary>
        public double TopMargin { get => X.Margins.Top * CmPerInch; set => X.Margins.Top = value / CmPerInch; }
        public double BottomMargin { get => X.Margins.Bottom * CmPerInch; set => X.Margins.Bottom = value / CmPerInch; }
        public double LeftMargin { get => X.Margins.Left * CmPerInch; set => X.Margins.Left = value / CmPerInch; }
        public double RightMargin { get => X.Margins.Right * CmPerInch; set => X.Margins.Right = value / CmPerInch; }
        public double HeaderMargin { get => X.Margins.Header * CmPerInch; set => X.Margins.Header = value / CmPerInch; }
        public double FooterMargin { get => X.Margins.Footer * CmPerInch; set => X.Margins.Footer = value / CmPerInch; }
        public int FirstPageNumber { get => X.FirstPageNumber ?? 1; set => X.FirstPageNumber = value; }
        public void SetHeader(int section, string headerScript) { }
        public void SetFooter(int section, string footerScript) { }
        public string GetHeader(int section) => null;
        public string GetFooter(int section) => null;
    }
}
