/*
 * Holds a column's index and its pixel width, as read from the worksheet at creation.
 */
using Aspose.Cells;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class XlCol(Worksheet worksheet, Column column)
{
    public int ColNumber { get; set; } = column.Index;

    public int Width { get; set; } = worksheet.Cells.GetColumnWidthPixel(column.Index);
}
