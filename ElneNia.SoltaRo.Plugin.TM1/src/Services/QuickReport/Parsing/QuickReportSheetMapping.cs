/*
 * Maps a book and sheet name to an actual sheet name.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.QuickReport.Parsing;

public class QuickReportSheetMapping
{
    public string Book { get; set; }
    public string Sheet { get; set; }
    public string ActualSheet { get; set; }
}
