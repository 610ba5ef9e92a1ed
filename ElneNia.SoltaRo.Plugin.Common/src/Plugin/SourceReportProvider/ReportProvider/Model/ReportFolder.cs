namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;

/// <summary>
/// A folder as a report provider lists it; FolderId is the provider's own key for it.
/// </summary>
public class ReportFolder
{
	public string ProviderInstanceId { get; set; }
	public string FolderId { get; set; }
	public string Path { get; set; }
	public string Name { get; set; }
	public bool HasSubFolders { get; set; }
	public DateTime DateCreatedUtc { get; set; }
	public DateTime DateModifiedUtc { get; set; }
}
