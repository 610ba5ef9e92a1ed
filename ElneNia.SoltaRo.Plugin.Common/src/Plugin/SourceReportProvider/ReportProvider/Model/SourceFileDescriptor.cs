using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;

/// <summary>
/// Points at one source file in one report provider instance; jobs store it to find their report
/// again (ISourceReportRepositoryService finds the provider by ProviderType and
/// ProviderInstanceId).
/// </summary>
public class SourceFileDescriptor
{
	public SourceFileDescriptor()
	{
	}

	/// <summary>
	/// Copies the descriptor part of a file that a provider listed or loaded.
	/// </summary>
	public SourceFileDescriptor(SourceFileDescriptor file)
	{
		ProviderType = file.ProviderType;
		ProviderInstanceId = file.ProviderInstanceId;
		ProviderRootDisplayName = file.ProviderRootDisplayName;
		FileId = file.FileId;
		Path = file.Path;
		Filename = file.Filename;
		Type = file.Type;
		FileProperties = new Dictionary<string, string>(file.FileProperties ?? new());
	}

	public string ProviderType { get; set; }
	public string ProviderInstanceId { get; set; }
	/// <summary>
	/// The provider's root name when the descriptor was made; shown when the provider is gone.
	/// </summary>
	public string ProviderRootDisplayName { get; set; }
	/// <summary>
	/// The provider's own key for the file (a path, a drive item id ...).
	/// </summary>
	public string FileId { get; set; }
	/// <summary>
	/// Folder path inside the provider, without the file name.
	/// </summary>
	public string Path { get; set; }
	/// <summary>
	/// The folder path under the name the job editor's report properties show it by.
	/// </summary>
	public string FolderPath => Path;
	public string Filename { get; set; }
	public ReportSourceFileType Type { get; set; }
	/// <summary>
	/// Per-report settings kept with the file ("DynamicPath", "LookupPath").
	/// </summary>
	public Dictionary<string, string> FileProperties { get; set; } = new();

	/// <summary>
	/// "root/folder/file.xlsx", with the provider's current root name where it still exists.
	/// </summary>
	public string GetDisplayPath(ISourceReportRepositoryService sourceReportRepositoryService)
	{
		var root = sourceReportRepositoryService?.GetSourceReportProviderSettings(this)?.RootDisplayName ?? ProviderRootDisplayName;
		return string.Join("/", new[] { root, Path?.Trim('/', '\\'), Filename }.Where(x => !string.IsNullOrEmpty(x)));
	}

	public override string ToString() => $"{ProviderInstanceId}:{Path}/{Filename}";
}
