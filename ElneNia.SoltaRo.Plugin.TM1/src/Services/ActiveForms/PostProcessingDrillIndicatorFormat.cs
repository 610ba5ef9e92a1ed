/*
 * Places a drill marker by active form row and spreadsheet column, formatting collapsed cells with
 * a "+ " text prefix and others with "- ".
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.ActiveForms;

public class PostProcessingDrillIndicatorFormat
{
    public bool Collapsed{ get; set; }
    public string FormatString => Collapsed ? $"\"+ \"@" : $"\"- \"@";
    public int ActiveFormRow { get; set; }
    public int SpreadsheetColumn{ get; set; }
}
