/*
 * Holds a row's index, its pixel height read at creation, and the cells that XlSheet adds to it.
 */
using Aspose.Cells;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class XlRow(Worksheet worksheet, Row row)
{
    public int RowNumber { get; set; } = row.Index;

    public int Height { get; set; } = worksheet.Cells.GetRowHeightPixel(row.Index);

    public List<XlCell> Cells { get; set; } = new();
}
