using System;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.Web.Common.UI.License;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Support;

/// <summary>
/// Support on a job rig: a rig keeps no run history, so it sends its app logs (and the backup its
/// backup service gives) as the web app does, and no run's history.
/// </summary>
public class JobRigSupportService : ISupportService
{
    private readonly SupportService _supportService;

    public JobRigSupportService(IServerLicenseProvider licensingService, IRepositoryBackupService repositoryBackupService, IBootstrapperSettingsService bootstrapperSettingsService, ILogger<ISupportService> logger = null)
    {
        _supportService = new SupportService(licensingService, repositoryBackupService, bootstrapperSettingsService, null, logger);
    }

    public Task<string> SendHistoryToSupport(string executionId)
    {
        throw new NotSupportedException("A job rig keeps no run history.");
    }

    public Task<string> SendAppLogsToSupport() => _supportService.SendAppLogsToSupport();

    public Task<string> SendBackupToSupport() => _supportService.SendBackupToSupport();

    public void ClearAppLogs() => _supportService.ClearAppLogs();

    public byte[] GetAppLogsZip() => _supportService.GetAppLogsZip();
}
