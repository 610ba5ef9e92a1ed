using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

/// <summary>
/// A logger that also keeps items (inputs, results, request logs) in the job's archive.
/// </summary>
public interface IArchiveLogger : ILogger
{
	/// <summary>
	/// Keeps the item only when debug archiving is on.
	/// </summary>
	void LogItemDebug(string name, object data);

	void LogItem(string subPath, string name, object data, bool overwrite = false);

	/// <summary>
	/// Waits up to secondsToWait for the queued items to be written.
	/// </summary>
	Task FlushLog(int secondsToWait = 20);
}
