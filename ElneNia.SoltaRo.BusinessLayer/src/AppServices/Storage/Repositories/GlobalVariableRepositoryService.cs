/*
 * Keeps each global variable of the current workspace as its own JSON item in the workspace's
 * GlobalVariables storage folder, with the file named by a generated id rather than by the
 * variable's name. Reads load every item in that folder and sort them by Name. Add, update and
 * delete find a variable by Name, check that names stay unique, then write or delete the item
 * inside an audit object context. Each change then raises a named event through the customer event
 * service, and the handler subscribed in the constructor turns those names back into OnChanged or
 * OnListChanged.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

[Serializable]
public class GlobalVariableRepositoryService : IGlobalVariableRepositoryService
{
    private readonly IWorkspaceLocator _workspaceLocator;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly ICustomerEventService _customerEventService;
    private readonly IAuditService _auditService;
    private readonly ILogger _logger;

    /// <summary>
    /// Guards only UpdateGlobalVariable. Add and delete do not take this lock, so it only
    /// serialises updates against each other on this instance.
    /// </summary>
    private readonly object _lock = new();

    public event Action? OnChanged;
    public event Action? OnListChanged;


    public GlobalVariableRepositoryService(IWorkspaceLocator workspaceLocator,  IRepositoryStorageService repositoryStorageService, ICustomerEventService customerEventService, IAuditService auditService, ILogger<IGlobalVariableRepositoryService>? logger = null)
    {
        _workspaceLocator = workspaceLocator;
        _repositoryStorageService = repositoryStorageService;
        _customerEventService = customerEventService;
        _auditService = auditService;
        _logger = logger.GetLoggerOrDefault<IGlobalVariableRepositoryService>();
        _logger.LogConstruction(this);

        // OnChanged and OnListChanged are raised only from this handler, so listeners are notified
        // through the customer event service round trip, not directly by the mutating methods.
        _customerEventService.OnInvokeEvent+=OnCustomerEventServiceOnOnInvokeEvent;
    }

    public void UpgradeStorage()
    {
        // Reads the older layout, in which the whole list was kept in a single
        // global_variables.json file.
        var oldGlobalVariables = _repositoryStorageService.GetItem<List<GlobalVariableItem>>("Segments/" + _workspaceLocator.GetWorkspaceId() + "/GlobalVariables/global_variables.json");
        // The old file is deleted whether or not it held anything, so calling this a second time
        // finds nothing and writes nothing.
        _repositoryStorageService.DeleteItem("Segments/" + _workspaceLocator.GetWorkspaceId() + "/GlobalVariables/global_variables.json");
        if (oldGlobalVariables is not null)
        {
            foreach (var gv in oldGlobalVariables)
            {
                // Each migrated variable gets a new id, which becomes the name of its per-item
                // file, for example "{id}.json".
                gv.Id = Utility.CreateId();
                _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/GlobalVariables/{gv.Id}.json", gv);
            }
        }

    }

    /// <summary>
    /// Only the two event names built from this class's name are acted on. Any other event name is
    /// ignored, and args is not used.
    /// </summary>
    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
    {
        switch (eventName)
        {
            case nameof(GlobalVariableRepositoryService) + ".OnChanged":
                OnChanged?.Invoke();
                break;
            case nameof(GlobalVariableRepositoryService) + ".OnListChanged":
                OnListChanged?.Invoke();
                break;
        }
    }

    public List<GlobalVariableItem> GetGlobalVariables()
    {
        _logger.LogCall(this);
        // Sorting by Name gives a stable order for callers; for example, items named "b" and "a"
        // come back as "a", "b".
        return _repositoryStorageService.GetItems<GlobalVariableItem>("Segments/" + _workspaceLocator.GetWorkspaceId() + "/GlobalVariables").OrderBy(x=>x.Name).ToList();
    }

    public void AddGlobalVariable(string name)
    {
        _logger.LogCall(this, new()
        {
            { "name", name}
        });
        // Null and empty names are rejected, but a name made only of whitespace passes.
        if (string.IsNullOrEmpty(name))
        {
            throw new Exception("A variable name is required.");
        }
            
        var gv = GetGlobalVariables();
        // The == comparison is case-sensitive, so "Path" and "path" can both exist.
        if (gv.Any(x => x.Name == name))
        {
            throw new Exception("There is already a global variable named '" + name + "'");
        }

        var item = new GlobalVariableItem()
        {
            Id = Utility.CreateId(),
            Name = name,
            OriginalName = name,
            Value = String.Empty,
        };

        // The audit context is disposed when the method returns, so the storage write below runs
        // inside it.
        using var auditSession = _auditService.SetObjectContext(ObjectCategoryEnum.GlobalVariable, "GlobalVariable", name);
        _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/GlobalVariables/{item.Id}.json", item);
        _customerEventService.InvokeEvent(nameof(GlobalVariableRepositoryService) + ".OnListChanged", null);
    }

    public void UpdateGlobalVariable(string originalName, string? newName,string newValue)
    {
        // The lookup, the uniqueness check and the write all happen under the lock, so two
        // concurrent updates cannot both rename to the same free name.
        lock (_lock)
        {
            _logger.LogCall(this, new()
            {
                { "originalName", originalName },
                { "newName", newName },
                { "newValue", newValue }
            });
        
            if (string.IsNullOrEmpty(originalName))
            {
                throw new Exception("A variable name is required.");
            }

            var gv = GetGlobalVariables();
            var existing = gv.FirstOrDefault(x=>x.Name == originalName);
            if (existing == null)
            {
                throw new Exception("There are no global variables named '" + originalName + "'.");
            }

            // A null or empty newName, or one equal to originalName, keeps the name and changes
            // only the value. For example, ("A", null, "5") sets A to "5", while ("A", "B", "5")
            // renames A to B if no B exists yet.
            if (!string.IsNullOrEmpty(newName) && originalName != newName)
            {
                if (gv.Any(x=> x.Name == newName))
                {
                    throw new Exception("There is already a global variable named '" + newName + "'");
                }

                // Id is left unchanged, so the write below overwrites the same file even after a
                // rename.
                existing.Name = newName;
                existing.OriginalName = newName;
                        
            }

            existing.Value = newValue;

            // The audit context is keyed by the old name, even when the variable was renamed.
            using var auditSession = _auditService.SetObjectContext(ObjectCategoryEnum.GlobalVariable, "GlobalVariable", originalName);
            _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/GlobalVariables/{existing.Id}.json", existing);
            // A rename raises OnChanged rather than OnListChanged.
            _customerEventService.InvokeEvent(nameof(GlobalVariableRepositoryService) + ".OnChanged", null);
        }
    }

    public void DeleteGlobalVariable(string name)
    {
        _logger.LogCall(this, new()
        {
            { "name", name }
        });
        
        var gv = GetGlobalVariables();
        // Deletion is by name; the item's Id is then used to find its storage file.
        var existing = gv.FirstOrDefault(x => x.Name == name);
        if (existing == null)
        {
            throw new Exception("There are no global variables named '" + name + "'.");
        }

        using var auditSession = _auditService.SetObjectContext(ObjectCategoryEnum.GlobalVariable, "GlobalVariable", name);
        _repositoryStorageService.DeleteItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/GlobalVariables/{existing.Id}.json");
        _customerEventService.InvokeEvent(nameof(GlobalVariableRepositoryService) + ".OnListChanged", null);
    }
}
