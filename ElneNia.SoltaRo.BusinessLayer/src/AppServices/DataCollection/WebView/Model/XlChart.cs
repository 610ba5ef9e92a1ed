/*
 * Wraps a worksheet chart for the web view. It gives the chart's pixel position relative to the
 * displayed grid and renders it on demand as a PNG in a new stream.
 */
using Aspose.Cells.Charts;
using System.IO;
using Aspose.Cells.Rendering;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class XlChart(Chart chart, double offsetHeight, double offsetWidth) : IXlHasGetImageStream
{
    private readonly Chart _chart = chart;

    private readonly double _offsetHeight = offsetHeight;

    private readonly double _offsetWidth = offsetWidth;


    /// <summary>
    /// The offsets are zero or negative, shifting the chart up or left by the rows and columns
    /// before the grid's start, plus a fixed 3 pixels.
    /// </summary>
    public int Top => 3 + _chart.ChartObject.TopToCorner + (int)_offsetHeight;

    public int Left => 3 + _chart.ChartObject.LeftToCorner + (int)_offsetWidth;

    public string Id { get; } = Utility.CreateId();


    /// <summary>
    /// Each call renders afresh into a new MemoryStream that the caller owns and must dispose.
    /// </summary>
    public Stream GetImageStream()
    {
        var ms = new MemoryStream();

        _chart.ToImage(ms, new ImageOrPrintOptions { ImageType = Aspose.Cells.Drawing.ImageType.Png, Quality = 100 });
        ms.Rewind();

        return ms;
    }
}
