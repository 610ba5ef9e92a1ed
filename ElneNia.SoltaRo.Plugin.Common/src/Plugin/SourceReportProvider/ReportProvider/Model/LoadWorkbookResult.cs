using Aspose.Cells;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;

/// <summary>
/// A source file loaded as a workbook.
/// </summary>
public class LoadWorkbookResult
{
	public ReportFile ReportFile { get; set; }
	public Workbook Workbook { get; set; }
}
