using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Support;

/// <summary>
/// The job rig's support service: its application logs and backups go to support as the web
/// app's do; the rig keeps no job history of its own.
/// </summary>
public class JobRigSupportService : SupportService
{
    public JobRigSupportService(IServerLicenseProvider licensingService, IRepositoryBackupService repositoryBackupService, IBootstrapperSettingsService bootstrapperSettingsService, ILogger<ISupportService> logger = null)
        : base(licensingService, repositoryBackupService, bootstrapperSettingsService, null, logger)
    {
    }
}
