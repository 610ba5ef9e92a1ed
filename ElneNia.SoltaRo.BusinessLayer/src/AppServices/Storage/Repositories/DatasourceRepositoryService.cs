/*
 * Keeps datasource connections for the current workspace under
 * "Segments/{workspace}/Datasources/{id}/". In each id folder, connection.json holds a one-element
 * list with the connection, and a metadata subfolder holds named items. Every read of a connection
 * goes through LoadConnectionFromFile, which turns the legacy TM1 on-prem and cloud types into
 * TM1StoredConnection. AddConnection and Remove publish a named event through the optional
 * customer event service. The constructor subscribes to that same event and re-raises it as
 * OnConnectionsChanged, so local listeners are told of changes only by that round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.Obsolete;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class DatasourceRepositoryService : IDatasourceRepositoryService
{
    /// <summary>
    /// Invoked only from the customer event handler, so with no event service this event never
    /// fires, even when connections are saved or removed here.
    /// </summary>
    public event Action? OnConnectionsChanged;

    private readonly IWorkspaceLocator _workspaceLocator;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Optional; when null, nothing is subscribed and saves and removals publish no change event.
    /// </summary>
    private readonly ICustomerEventService? _customerEventService;

    private readonly ILogger _logger;

    public DatasourceRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, IAuditService auditService, ICustomerEventService? customerEventService = null, ILogger<IDatasourceRepositoryService>? logger = null)
    {
        _workspaceLocator = workspaceLocator;
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
        _customerEventService = customerEventService;
        
        if (_customerEventService != null)
            _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
        
        _logger = LogUtils.GetLoggerOrDefault<IDatasourceRepositoryService>(logger);
        ContextualLoggerUtils.LogConstruction(_logger, this);
    }

    /// <summary>
    /// The event name must match the one AddConnection and Remove publish exactly; the args are
    /// ignored.
    /// </summary>
    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
    {
        if(eventName!=nameof(IDatasourceRepositoryService)+".OnConnectionsChanged")
            return;
        
        OnConnectionsChanged?.Invoke();
    }

    /// <summary>
    /// Works on the full list from the non-generic overload, so the enabled filter and FriendlyName
    /// order carry over before filtering by runtime type.
    /// </summary>
    public List<T> GetConnections<T>(bool enabledOnly = true) where T : IDatasourceConnection
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        
        return GetConnections(enabledOnly).OfType<T>().ToList();
    }

    public List<IDatasourceConnection> GetConnections(bool enabledOnly = true)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        (){
            {"enabledOnly", enabledOnly.ToString()}
        });
        
        // Each folder name under the workspace's Datasources folder is treated as a connection id;
        // folders whose connection.json is missing or empty give null and are dropped before
        // sorting by FriendlyName.
        var ret = _repositoryStorageService.GetFolders($"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources")
            .Select(LoadConnectionFromFile)
            .Where(x => x != null)
            .ToList()
            .OrderBy(x => x!.FriendlyName)
            .ToList();

        // The enabled filter runs after loading and sorting, so disabled connections are still
        // read from storage.
        return enabledOnly
            ? ret.Where(x => x!.Enabled).ToList()
            : ret!;
    }

    /// <summary>
    /// Loads by id with no enabled filter; returns null when connection.json is missing or the
    /// loaded (possibly converted) connection is not a T.
    /// </summary>
    public T? GetConnectionById<T>(string id) where T : class, IDatasourceConnection
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "id", id }
        });
        
        return LoadConnectionFromFile(id) as T;
    }

    /// <summary>
    /// Searches only enabled connections of type T. A TM1StoredConnection matches on System or
    /// FriendlyName, any other type on FriendlyName only, ignoring case by current culture. With a
    /// null or empty name every enabled T is a candidate, so two enabled TM1 connections and no
    /// name throw, and none returns default.
    /// </summary>
    public T? GetConnection<T>(string? name = null) where T : IDatasourceConnection
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "name", name }
        });

        var ret = GetConnections<T>();

        if (!string.IsNullOrEmpty(name))
            ret = ret
                .Where(x => (x is TM1StoredConnection storedConnection &&
                             string.Equals(storedConnection.System, name,
                                 StringComparison.CurrentCultureIgnoreCase)) ||
                            string.Equals(x.FriendlyName, name, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
        
        // More than one match is an error rather than picking the first, so callers never silently
        // get an arbitrary connection.
        if (ret.Count() > 1)
            throw new Exception("Ambiguous connection. Multiple connections found with the same name '" + name + "'");
        return ret.FirstOrDefault();
    }

    /// <summary>
    /// The id is used as the folder name; only the first element of the stored list is used.
    /// </summary>
    private IDatasourceConnection? LoadConnectionFromFile(string id)
    {
        // Load from file.
        var model = _repositoryStorageService.GetItem<List<IDatasourceConnection>>($"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{id}/connection.json")?.FirstOrDefault();
        if (model == null)
            return null;

        //Transform from legacy types to current types
        if (model is TM1OnPremStoredConnection tm1OnPremStoredConnection)
            return new TM1StoredConnection(tm1OnPremStoredConnection);
        if (model is TM1CloudStoredConnection tm1CloudStoredConnection)
            return new TM1StoredConnection(tm1CloudStoredConnection);
        
        return model;
    }

    /// <summary>
    /// Counts only enabled connections, so a workspace whose connections of T are all disabled
    /// reports false.
    /// </summary>
    public bool HasConnections<T>() where T : IDatasourceConnection
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        
        return GetConnections<T>(true).Any();
    }

    /// <summary>
    /// Saves both new connections and updates. The name check includes disabled connections, skips
    /// the one with the same id so a resave keeps its name, and compares with ==, so it is
    /// case-sensitive. For example, "Sales" and "sales" can both be saved, yet
    /// GetConnection("sales") then throws if both are enabled.
    /// </summary>
    public IDatasourceConnection AddConnection(IDatasourceConnection storedConnection)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            {"id", storedConnection.Id},
            {"friendlyName", storedConnection.FriendlyName}
        });
        
        if (GetConnections(false).Any(x=>x.FriendlyName == storedConnection.FriendlyName && x.Id != storedConnection.Id)) 
            throw new Exception("A connection named '" + storedConnection.FriendlyName + "' already exists.");

        // A null or empty id means a new connection; the id is written onto the caller's object,
        // which is also returned.
        if (string.IsNullOrEmpty(storedConnection.Id))
        {
            // Any new connections should have a new id.
            storedConnection.Id = Utility.CreateId();
        }
        else
        {
            // A connection with an existing id is being updated, so wipe the cached metadata as this is no longer valid
            // for the updated connection
            _repositoryStorageService.DeleteFolder($"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{storedConnection.Id}/metadata");
        }

        // The audit object context covers both the write and the change event.
        using (_auditService.SetObjectContext(ObjectCategoryEnum.Datasource, "Datasource", storedConnection.FriendlyName))
        {
            _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{storedConnection.Id}/connection.json",
                new List<IDatasourceConnection>() { storedConnection });

            // The event is published with null args; the subscribed handler in each listening
            // instance then raises OnConnectionsChanged.
            _customerEventService?.InvokeEvent(nameof(IDatasourceRepositoryService) + ".OnConnectionsChanged", null);

            return storedConnection;
        }
    }

    /// <summary>
    /// The name is only logged: the connection's whole metadata folder is deleted, not just the
    /// named item.
    /// </summary>
    public void DeleteMetadata(IDatasourceConnection storedConnection, string name)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "name", name }
        });

        _repositoryStorageService.DeleteFolder($"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{storedConnection.Id}/metadata");
    }

    /// <summary>
    /// Stored at metadata/{name}; AddConnection clears it when the connection is updated, and
    /// DeleteMetadata clears it too.
    /// </summary>
    public void SetMetadata(IDatasourceConnection storedConnection, string name, object? data)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "name", name }
        });
        using (_auditService.SetObjectContext(ObjectCategoryEnum.Datasource, "Datasource", storedConnection.FriendlyName))
        {

            _repositoryStorageService.SetItem(
                $"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{storedConnection.Id}/metadata/{name}",
                data);
        }
    }

    /// <summary>
    /// Reads the same path SetMetadata writes, deserialized as T.
    /// </summary>
    public T? GetMetadata<T>(IDatasourceConnection storedConnection, string name)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "name", name }
        });
        
        return _repositoryStorageService.GetItem<T>(
            $"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{storedConnection.Id}/metadata/{name}");
    }

    /// <summary>
    /// Returns the raw stored content of the same metadata item, without deserializing it.
    /// </summary>
    public string GetMetadataAsText(IDatasourceConnection storedConnection, string name)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "name", name }
        });
        
        return _repositoryStorageService.GetItemAsString(
            $"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{storedConnection.Id}/metadata/{name}");
    }

    public Stream GetMetadataAsStream(IDatasourceConnection storedConnection, string name)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "name", name }
        });
        
        using var factory = new StreamFactory();
        return _repositoryStorageService.GetItemAsStream(
            $"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{storedConnection.Id}/metadata/{name}", factory);
    }

    /// <summary>
    /// An empty id returns at once with no event. An unknown id deletes nothing but still publishes
    /// the change event.
    /// </summary>
    public void Remove(string id)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string?>
        {
            { "id", id }
        });
        
        if (string.IsNullOrEmpty(id)) 
            return; //nothing to remove
        
        var connection = GetConnectionById<IDatasourceConnection>(id);
        
        if (connection != null)
        {
            using (_auditService.SetObjectContext(ObjectCategoryEnum.Datasource, "Datasource", connection.FriendlyName))
            {
                // Deleting the id folder removes connection.json and all cached metadata together.
                _repositoryStorageService.DeleteFolder($"Segments/{_workspaceLocator.GetWorkspaceId()}/Datasources/{connection.Id}");
            }
        }
        
        _customerEventService?.InvokeEvent(nameof(IDatasourceRepositoryService) + ".OnConnectionsChanged", null);
    }
}
