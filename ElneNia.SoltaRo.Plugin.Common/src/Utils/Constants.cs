namespace ElneNia.SoltaRo.Plugin.Common.Utils;

/// <summary>
/// Values the host programs set at start and the jobs read.
/// </summary>
public static class Constants
{
	/// <summary>
	/// The repository path the %RepoPath% token stands for; set only by test hosts.
	/// </summary>
	public static string RepoPathForQAUseOnly { get; set; }
}
