namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;

/// <summary>
/// Which file and folder operations a provider offers; the file browser shows only these.
/// </summary>
public class FileManagementCapabilities
{
	public bool FileUpload { get; set; }
	public bool FileDelete { get; set; }
	public bool FileRename { get; set; }
	public bool FolderCreate { get; set; }
	public bool FolderDelete { get; set; }
	public bool FolderRename { get; set; }
}
