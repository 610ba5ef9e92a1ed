/*
 * Keeps the cloud connector settings as one JSON item at a fixed root path, read through
 * GetSettings and written through SetSettings, which records the write under an audit context and
 * then raises OnSettingChanged. UpgradeStorage moves settings from the per-workspace path under
 * Segments to that root path, reusing SetSettings so the move is audited and announced like any
 * other save.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using static ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud.CloudConnectorSettings;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class CloudAPIRepositoryService : ICloudAPIRepositoryService
{
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IAuditService _auditService;
    private readonly ILogger _logger;

    /// <summary>
    /// Raised only by SetSettings, so it also fires when UpgradeStorage migrates old settings.
    /// </summary>
    public event Action? OnSettingChanged;

    public CloudAPIRepositoryService(
        IRepositoryStorageService repositoryStorageService,
        IAuditService auditService,
        ILogger<ICloudAPIRepositoryService>? logger = null)
    {
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
        _logger = LogUtils.GetLoggerOrDefault(logger);
        ContextualLoggerUtils.LogConstruction(_logger, this);
    }

    public void UpgradeStorage()
    {
        try
        {
            var workspaces = _repositoryStorageService.GetFolders("Segments");
            // Migration only runs when exactly one workspace folder exists; with none or several,
            // nothing is read, written or deleted.
            if (workspaces.Count != 1)
            {
                return;
            }

            var workspaceId = workspaces.First();

            var oldSettings = _repositoryStorageService.GetItem<CloudConnectorSettings>($"Segments/{workspaceId}/CloudAPI/settings.json");

            if (oldSettings != null)
            {
                SetSettings(oldSettings);
            }
            // The old folder is deleted only after the settings were saved again, so a failure
            // inside SetSettings keeps the old copy for the next upgrade run.
            _repositoryStorageService.DeleteFolder($"Segments/{workspaceId}/CloudAPI");
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed so the caller carries on; if the failure came before
            // the delete, the old folder stays for a later run.
            _logger.LogError(e, $"Failed to upgrade cloud api settings");
        }
    }

    public CloudConnectorSettings GetSettings()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        // The path is not tied to a workspace, unlike the Segments path UpgradeStorage reads from.
        return _repositoryStorageService.GetItemOrCreate<CloudConnectorSettings>($"CloudAPI/settings.json");
    }

    public void SetSettings(CloudConnectorSettings settings)
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        // The audit scope lasts to the end of the method, so it covers both the write and the
        // event.
        using var _ = _auditService.SetObjectContext(ObjectCategoryEnum.CloudAPI, "CloudAPI");
        _repositoryStorageService.SetItem($"CloudAPI/settings.json", settings);
        // Raised after SetItem returns, so a handler that calls GetSettings reads the new values.
        OnSettingChanged?.Invoke();
    }
}
