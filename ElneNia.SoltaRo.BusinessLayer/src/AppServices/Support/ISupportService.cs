/*
 * Sends execution history, app logs or a backup to support, each returning a string
 * asynchronously; it can also clear or zip the logs.
 */
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Support;

public interface ISupportService
{
    Task<string> SendHistoryToSupport(string executionId);
    Task<string> SendAppLogsToSupport();
    Task<string> SendBackupToSupport();

    void ClearAppLogs();

    byte[] GetAppLogsZip();
}
