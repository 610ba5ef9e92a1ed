/*
 * Carries the journal export format and a flag for putting several items on one page or sheet.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Export;

public class JournalExportOptions
{
    public JournalExportFormat Format { get; set; }
    public bool MultiplePerPageOrSheet { get; set; }
}
