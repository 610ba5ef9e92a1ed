/*
 * Journal export output format: Pdf is 0, Excel is 1.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Export;

public enum JournalExportFormat
{
    Pdf,
    Excel,
}
