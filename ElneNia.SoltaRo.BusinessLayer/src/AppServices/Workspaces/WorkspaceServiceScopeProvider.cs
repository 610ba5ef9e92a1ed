/*
 * Keeps one dependency-injection scope per workspace, each with an IUserSession initialised as
 * system for that workspace id, so callers can resolve workspace-bound services. Scopes are
 * created lazily on the first GetWorkspaceServiceProviders call and then kept in step with the
 * repository through OnSettingsChanged: new workspaces get a scope, and removed ones have theirs
 * disposed. Every change to the scope dictionary happens under one lock.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.Utils.Static;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;

public class WorkspaceServiceScopeProvider: IWorkspaceServiceScopeProvider
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IWorkspaceRepositoryService _workspaceRepositoryService;
    private readonly ILogger<IWorkspaceServiceScopeProvider> _logger;
    
    /// <summary>
    /// Null until the first GetWorkspaceServiceProviders call; the settings-changed handler does
    /// nothing before that.
    /// </summary>
    private Dictionary<string, IServiceScope> _serviceScopes;
    private object _lock = new();

    public WorkspaceServiceScopeProvider(IServiceProvider serviceProvider, IWorkspaceRepositoryService workspaceRepositoryService,
        ILogger<IWorkspaceServiceScopeProvider> logger)
    {
        _serviceProvider = serviceProvider;
        _workspaceRepositoryService = workspaceRepositoryService;
        _logger = logger;
        
        _workspaceRepositoryService.OnSettingsChanged += WorkspaceRepositoryServiceOnOnSettingsChanged;
    }

    private void WorkspaceRepositoryServiceOnOnSettingsChanged()
    {
        if (_serviceScopes == null)
        {
            return;
        }
        
        lock (_lock)
        {
            var workspaceSettings = _workspaceRepositoryService.GetAllWorkspaceSettings();
            foreach (var workspaceSetting in workspaceSettings)
            {
                if (!_serviceScopes.ContainsKey(workspaceSetting.Id))
                {
                    CreateWorkspaceScope(workspaceSetting);
                }
            }
            
            // Keys are copied to a list because DeleteWorkspaceScope removes entries, which would
            // break enumeration of the live key collection.
            var workspaceIds = _serviceScopes.Keys.ToList();
            foreach (var workspaceId in workspaceIds)
            {
                if (!workspaceSettings.Any(x => x.Id == workspaceId))
                {
                    // DeleteWorkspaceScope takes the same lock again; a C# lock is re-entrant on
                    // the same thread, so this does not deadlock.
                    DeleteWorkspaceScope(workspaceId);
                }
            }
        }
    }

    public List<IServiceProvider> GetWorkspaceServiceProviders()
    {
        lock (_lock)
        {
            if (_serviceScopes == null)
            {
                var workspaceSettings = _workspaceRepositoryService.GetAllWorkspaceSettings();
                _serviceScopes = new Dictionary<string, IServiceScope>();
                foreach (var workspaceSetting in workspaceSettings)
                {
                    CreateWorkspaceScope(workspaceSetting);
                }
            }
            
            // Returns a new list, so callers can iterate it while scopes are later added or
            // removed.
            return _serviceScopes.Values.Select(x => x.ServiceProvider).ToList();
        }
    }

    /// <summary>
    /// Called only while _lock is held, from the lazy initialisation and from the settings-changed
    /// handler.
    /// </summary>
    private void CreateWorkspaceScope(WorkspaceSettings workspaceSetting)
    {
        var scope = _serviceProvider.CreateScope();
        
        var userSession = scope.ServiceProvider.GetRequiredService<IUserSession>();
        userSession.InitializeAsSystem(workspaceSetting.Id);
        
        _serviceScopes[workspaceSetting.Id] = scope;
    }

    public IServiceProvider GetWorkspaceServiceProviderById(string workspaceId)
    {
        // Called for its side effect of creating the scopes on first use; an unknown id yields
        // null.
        GetWorkspaceServiceProviders();
        return _serviceScopes?.GetValueOrDefault(workspaceId)?.ServiceProvider;
    }

    private void DeleteWorkspaceScope(string workspaceId)
    {
        lock (_lock)
        {
            var scope = _serviceScopes.GetValueOrNull(workspaceId);
            if (scope == null)
            {
                return;
            }
            
            _serviceScopes.Remove(workspaceId);
            // Removal comes before disposal, so the dictionary never hands out a disposed scope.
            scope.SafeDispose();
        }
    }
}
