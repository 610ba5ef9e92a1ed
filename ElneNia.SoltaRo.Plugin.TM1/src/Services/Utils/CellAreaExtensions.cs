using Aspose.Cells;
using Range = Aspose.Cells.Range;

namespace ElneNia.SoltaRo.BusinessLayer.Utils
{
    /// <summary>
    /// Workbook helpers that the active forms import from this namespace; internal so that they
    /// serve this plugin only.
    /// </summary>
    internal static class CellAreaExtensions
    {
        /// <summary>
        /// The range of the worksheet that the area covers.
        /// </summary>
        public static Range GetRange(this CellArea area, Worksheet worksheet)
        {
            return worksheet.Cells.CreateRange(area.StartRow, area.StartColumn, area.EndRow - area.StartRow + 1, area.EndColumn - area.StartColumn + 1);
        }
    }
}
