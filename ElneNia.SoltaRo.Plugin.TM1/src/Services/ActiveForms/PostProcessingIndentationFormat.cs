/*
 * Records how far to indent the cell at a given active form row and spreadsheet column.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.ActiveForms;

public class PostProcessingIndentationFormat
{
    public int IndentationLevel{ get; set; }
    public int ActiveFormRow { get; set; }
    public int SpreadsheetColumn{ get; set; }
}
