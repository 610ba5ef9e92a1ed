using Aspose.Cells;

namespace ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.CalcService
{
    /// <summary>
    /// Workbook helpers for the calculation services.
    /// </summary>
    public static class WorkbookExtensions
    {
        /// <summary>
        /// True when the workbook links to data in other workbooks.
        /// </summary>
        public static bool HasExternalLinks(this Workbook workbook)
        {
            return workbook.Worksheets.ExternalLinks.Count > 0;
        }
    }
}
