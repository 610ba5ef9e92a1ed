namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;

/// <summary>
/// A loaded source file: the file as the provider now sees it and its content.
/// </summary>
public class LoadReportResult
{
	public ReportFile ReportFile { get; set; }
	public Stream Stream { get; set; }
}
