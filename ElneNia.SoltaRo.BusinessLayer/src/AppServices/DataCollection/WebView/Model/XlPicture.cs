/*
 * Wraps a worksheet picture for the web view. Its position is shifted by the same grid offsets
 * used for charts, and each call to GetImageStream renders it to PNG.
 */
using Aspose.Cells.Rendering;
using System.IO;
using ElneNia.Utils.Static;
using PictureType = Aspose.Cells.Drawing.ImageType;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class XlPicture(Aspose.Cells.Drawing.Picture picture, double offsetHeight, double offsetWidth) : IXlHasGetImageStream
{
    private readonly Aspose.Cells.Drawing.Picture _picture = picture;

    private readonly double _offsetHeight = offsetHeight;

    private readonly double _offsetWidth = offsetWidth;

    /// <summary>
    /// The offsets are zero or negative, moving the picture relative to the grid's first shown row
    /// and column, plus a fixed 3 pixels.
    /// </summary>
    public int Top => 3 + _picture.TopToCorner + (int)_offsetHeight;

    public int Left => 3 + _picture.LeftToCorner + (int)_offsetWidth;

    public string Id { get; } = Utility.CreateId();


    /// <summary>
    /// Returns a new stream on every call, which the caller must dispose.
    /// </summary>
    public Stream GetImageStream()
    {
        var ms = new MemoryStream();

        _picture.ToImage(ms, new ImageOrPrintOptions { ImageType = PictureType.Png, Quality = 100 });
        ms.Rewind();

        return ms;
    }
}
