using System.Drawing;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Compare.Comparers;

/// <summary>
/// The model for Excel Worksheet data.
/// </summary>
internal class XlWorksheet
{
    /// <summary>
    /// Worksheet name.
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Range for the used area in the worksheet.
    /// </summary>
    public string UsedRangeAddress { get; set; } = null!;

    /// <summary>
    /// The matrix for the worksheet's data.
    /// </summary>
    public object[,] Data { get; set; } = null!;

    /// <summary>
    /// The matrix for the worksheet's formulas.
    /// </summary>
    public object[,] Formula { get; set; } = null!;

    /// <summary>
    /// The matrix for the worksheet's indent levels.
    /// </summary>
    public object[,] IndentLevel { get; set; } = null!;

    /// <summary>
    /// The matrix for the worksheet's cells format strings.
    /// </summary>
    public object[,] FormatString { get; set; } = null!;

    /// <summary>
    /// Image of only the visible portions of the worksheet's data.
    /// </summary>
    public Bitmap? Image { get; set; }

    /// <summary>
    /// Used rows heights.
    /// </summary>
    public List<double> RowHeights { get; set; } = null!;

    /// <summary>
    /// Used columns widths.
    /// </summary>
    public List<double> ColWidths { get; set; } = null!;

    /// <summary>
    /// The list of prior horizontal breaks.
    /// </summary>
    public List<int> HorizontalBreaks { get; set; } = null!;

    /// <summary>
    /// The list of prior vertical breaks.
    /// </summary>
    public List<int> VerticalBreaks { get; set; } = null!;
}
