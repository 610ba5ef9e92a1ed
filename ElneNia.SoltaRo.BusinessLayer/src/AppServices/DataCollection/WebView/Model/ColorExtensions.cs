using System.Drawing;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

/// <summary>
/// CSS colour text for the web view's cell styles.
/// </summary>
public static class ColorExtensions
{
    /// <summary>
    /// "#RRGGBB"; an empty or fully transparent colour (no fill) gives "transparent".
    /// </summary>
    public static string ToHexColor(this Color color)
    {
        return color.A == 0 ? "transparent" : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}
