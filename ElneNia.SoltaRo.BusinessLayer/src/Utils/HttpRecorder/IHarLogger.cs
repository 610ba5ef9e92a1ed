using ElneNia.HttpRecorder.Repositories.HAR;

namespace ElneNia.HttpRecorder.Logging;

/// <summary>
/// Receives the HTTP archives that a recording handler captures, under the recording's logger name.
/// </summary>
public interface IHarLogger
{
    void LogHarArchive(string loggerName, HttpArchive archive);
}
