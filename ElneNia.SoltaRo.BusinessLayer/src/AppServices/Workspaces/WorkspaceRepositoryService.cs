/*
 * Keeps workspace settings as one workspace.json file per folder under Segments in repository
 * storage, and reads, writes, cleans up and deletes them. Each write through SetWorkspaceSettings
 * first loads all readable settings to enforce case-insensitive unique names, then writes under an
 * audit object context. After a save or delete, a named event goes out through the optional
 * customer event service; the handler subscribed in the constructor turns that same name back into
 * the local OnSettingsChanged event, which WorkspaceServiceScopeProvider listens to.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;

public class WorkspaceRepositoryService : IWorkspaceRepositoryService
{
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IRepositoryBackupService _repositoryBackupService;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Optional: without it no change event is broadcast and no handler is subscribed, so
    /// OnSettingsChanged never fires.
    /// </summary>
    private readonly ICustomerEventService? _customerEventService;
    private readonly ILogger<IWorkspaceRepositoryService>? _logger;
    
    #region Initilization
    
    /// <summary>
    /// Raised only from the customer event handler, never directly by SetWorkspaceSettings or
    /// DeleteWorkspace.
    /// </summary>
    public event Action? OnSettingsChanged;

    public WorkspaceRepositoryService(
        IRepositoryStorageService repositoryStorageService,
        IRepositoryBackupService repositoryBackupService, 
        IAuditService auditService,
        ICustomerEventService? customerEventService = null,
        ILogger<IWorkspaceRepositoryService>? logger = null)
    {
        _repositoryStorageService = repositoryStorageService;
        _repositoryBackupService = repositoryBackupService;
        _auditService = auditService;
        _customerEventService = customerEventService;
        _logger = LogUtils.GetLoggerOrDefault(logger);
        _logger.LogConstruction(this, null);

        if (_customerEventService != null)
        {
            _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
        }
    }

    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
    {
        // Compares against "IWorkspaceRepositoryService.OnSettingsChanged", built the same way in
        // SetWorkspaceSettings and DeleteWorkspace; args are ignored.
        if (eventName == nameof(IWorkspaceRepositoryService) + "." + nameof(OnSettingsChanged))
        {
            OnSettingsChanged?.Invoke();
        }
    }

    #endregion
    
    /// <summary>
    /// Ensures each Segments folder has a settings file, and creates a Default workspace when there
    /// are no folders at all.
    /// </summary>
    public void UpgradeWorkspaces()
    {
        var workspaceIds = _repositoryStorageService
            .GetFolders("Segments");
        foreach (var workspaceId in workspaceIds)
        {
            var workspaceFileName = $"Segments/{workspaceId}/workspace.json";

            // Only a missing file is written: an unreadable one is kept rather than overwritten.
            if (!_repositoryStorageService.ItemExists(workspaceFileName))
            {
                // The first folder returned gets the name "Default Environment" and the others use
                // their id; SetWorkspaceSettings throws if another workspace already holds that
                // name, ignoring case.
                SetWorkspaceSettings(new WorkspaceSettings
                {
                    Id = workspaceId,
                    Name = workspaceIds.First() == workspaceId ? "Default Environment" : workspaceId
                });
            }
        }

        if (!workspaceIds.Any())
        {
            SetWorkspaceSettings(new WorkspaceSettings
            {
                Id = "Default",
                Name = "Default Environment"
            });
        }
    }

    public void CleanupWorkspaceMemberships(IAuthenticationRepositoryService authenticationRepositoryService)
    {
          // Ids of all permission sets; member and admin entries not in this list are dropped.
          var validIds = authenticationRepositoryService.GetPermissionSets()
              .Select(x => x.Id).ToList();
          
          var workspaceIds = _repositoryStorageService
              .GetFolders("Segments");
          foreach (var workspaceId in workspaceIds)
          {
              var workspaceFileName = $"Segments/{workspaceId}/workspace.json";

              var settings = _repositoryStorageService.GetItem<WorkspaceSettings>(workspaceFileName);
              // Missing or unreadable settings are skipped, not created.
              if (settings == null)
              {
                  continue;
              }

              // Counts before and after decide whether to save: Members [a,b] and Admins [c] with
              // valid ids {a,c} go from 3 to 2, so the file is rewritten; an unchanged count skips
              // the write.
              var originalCount = settings.Members.Count + settings.Admins.Count;
              settings.Members.RemoveAll(x => !validIds.Contains(x));
              settings.Admins.RemoveAll(x => !validIds.Contains(x));
              var newCount = settings.Members.Count + settings.Admins.Count;

              if (originalCount != newCount)
              {
                  _repositoryStorageService.SetItem(workspaceFileName, settings);
              }
          }
    }

    /// <summary>
    /// Workspaces whose settings file reads as null are left out, so the result can be shorter than
    /// the folder list.
    /// </summary>
    public List<WorkspaceSettings> GetAllWorkspaceSettings()
    {
        var settings = new List<WorkspaceSettings>();

        var workspaceIds = _repositoryStorageService
            .GetFolders("Segments");
        foreach (var workspaceId in workspaceIds)
        {
            var workspaceFileName = $"Segments/{workspaceId}/workspace.json";

            var setting = _repositoryStorageService.GetItem<WorkspaceSettings>(workspaceFileName);
            if (setting != null)
            {
                settings.Add(setting);
            }
        }

        return settings
            .OrderBy(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// Reads the file directly, without the null filtering done in GetAllWorkspaceSettings.
    /// </summary>
    public WorkspaceSettings GetWorkspaceSettings(string workspaceId)
    {
        _logger.LogCall(this, new() {{nameof(workspaceId), workspaceId}}); 
        
        return _repositoryStorageService.GetItem<WorkspaceSettings>($"Segments/{workspaceId}/workspace.json");
    }

    public void SetWorkspaceSettings(WorkspaceSettings setting)
    {
        _logger.LogCall(this, new() {{"id", setting.Id}}); 
        
        var existingSettings = GetAllWorkspaceSettings();
        // Names differing only in case clash, but a workspace may keep its own name: saving {Id B,
        // Name SALES} fails when {Id A, Name Sales} exists, while resaving A as "sales" passes.
        if (existingSettings.Any(x => x.Id != setting.Id && x.Name.ToLower() == setting.Name.ToLower()))
        {
            throw new Exception($"An environment with the name '{setting.Name}' already exists. Please choose a unique name.");
        }
        
        // The using declaration keeps the audit context open until the method returns, so the
        // write below happens inside it.
        using var _ = _auditService.SetObjectContext(ObjectCategoryEnum.Distributor, "Distributor", setting.Id);

        _repositoryStorageService.SetItem($"Segments/{setting.Id}/workspace.json", setting);
        _customerEventService?.InvokeEvent(nameof(IWorkspaceRepositoryService) + "." + nameof(OnSettingsChanged));
    }

    /// <summary>
    /// Refuses only when exactly one readable workspace is left; it does not check that workspaceId
    /// exists.
    /// </summary>
    public void DeleteWorkspace(string workspaceId)
    {
        var existingSettings = GetAllWorkspaceSettings();
        if (existingSettings.Count == 1)
        {
            throw new Exception("At least 1 environment must exist.");
        }

        // The backup call runs before DeleteFolder, while the workspace folder still exists.
        _repositoryBackupService.BackupRepository(0);
        var path = $"Segments/{workspaceId}";
        _repositoryStorageService.DeleteFolder(path);
        _customerEventService?.InvokeEvent(nameof(IWorkspaceRepositoryService) + "." + nameof(OnSettingsChanged));
    }
}
