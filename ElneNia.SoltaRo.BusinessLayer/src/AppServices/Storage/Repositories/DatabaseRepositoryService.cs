/*
 * Saves cubes as JSON items under the current workspace's Database/Cubes folder, named by cube Id,
 * and keeps an app-settings item in the same Database folder. SetCube stamps a fresh Etag, writes
 * the cube, and publishes a named event carrying the cube Id; the handler subscribed in the
 * constructor turns that back into OnCubeUpdated(id), and Dispose removes the subscription. Export
 * writes the given models into a temporary folder named from the local time, zips its Cubes
 * subfolder and deletes the folder. Import unpacks a zip into a similar folder, reads the cubes
 * from its Cubes subfolder and deletes it without saving them. The workspace ID is looked up on
 * every call, so all paths follow the locator's current value.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class DatabaseRepositoryService : IDatabaseRepositoryService, IDisposable
{
    /// <summary>
    /// The argument is the saved cube's Id. DeleteCube does not raise this event.
    /// </summary>
    public event Action<string> OnCubeUpdated;

    private readonly IWorkspaceLocator _workspaceLocator;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly ICustomerEventService _customerEventService;
    private readonly IAuditService _auditService;
    private readonly ILogger _logger;

    public DatabaseRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, IAuditService auditService, ICustomerEventService customerEventService, ILogger<IDatabaseRepositoryServiceRw>? logger = null)
    {
        _workspaceLocator = workspaceLocator;
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
        _customerEventService = customerEventService;
        _logger = LogUtils.GetLoggerOrDefault(logger);
        ContextualLoggerUtils.LogConstruction(_logger, this);
        _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
    }

    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string? args)
    {
        // Listens for the DatabaseRepositoryServiceRw prefix, the same prefix SetCube publishes
        // under, so OnCubeUpdated fires for every saved cube.
        if (eventName == nameof(DatabaseRepositoryServiceRw) + "." + nameof(OnCubeUpdated))
        {
            OnCubeUpdated?.Invoke(args);
        }
    }

    public void DeleteDatabase()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        _repositoryStorageService.DeleteFolder($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Cubes");
    }

    public SaveAppSettingsModel GetAppSettings()
    {
        var res = _repositoryStorageService.GetItem<SaveAppSettingsModel>($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/globalappsettings.json");
        // A missing settings item is created and saved on first read, so later reads find it. One
        // that cannot be read gives the defaults but is kept rather than overwritten.
        if (res == null)
        {
            res = new SaveAppSettingsModel();
            if (!_repositoryStorageService.ItemExists($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/globalappsettings.json"))
                SetAppSettings(res);
        }
        return res;
    }

    public void SetAppSettings(SaveAppSettingsModel settings)
    {
        _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/globalappsettings.json", settings);
    }
    /// <summary>
    /// Returns the storage entries of the cube items without parsing them as cubes.
    /// </summary>
    public List<StorageItem> GetCubesMetadata()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        return _repositoryStorageService.GetItems(GetCubesFolder());
    }
    /// <summary>
    /// Each item is read as SaveCubeModel and returned through the ISaveProjectModel interface.
    /// </summary>
    public List<ISaveProjectModel> GetCubes()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        return _repositoryStorageService.GetItems<SaveCubeModel>(GetCubesFolder()).ToList<ISaveProjectModel>();
    }

    public ISaveProjectModel GetCube(string id)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new()
        {
            { nameof(id), id }
        });
        // A null or empty id and an unknown id both throw; unlike GetCubeByName, this never
        // returns null.
        if (string.IsNullOrEmpty(id))
        {
            throw new Exception("Missing Cube Id is empty.");
        }
        var path = GetCubesFolder() + "/" + id + ".json";
        if (!_repositoryStorageService.ItemExists(path))
        {
            throw new Exception("There are no cubes with id'" + id + "'.");
        }
        return _repositoryStorageService.GetItem<SaveCubeModel>(path);
    }

    public ISaveProjectModel? GetCubeByName(string cubeName)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new()
        {
            { nameof(cubeName), cubeName }
        });
        if (string.IsNullOrEmpty(cubeName))
        {
            throw new Exception("Missing Cube Name is empty.");
        }
        // Loads every cube and compares names with ordinal, case-sensitive equality, so "Sales"
        // does not match "sales". With duplicate names, the first cube returned by storage wins;
        // with no match, the result is null.
        return GetCubes().FirstOrDefault(c => c.Name.Equals(cubeName));
    }

    public void SetCube(ISaveProjectModel cube)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new()
        {
            { "id", cube.Id },
            { "name", cube.Name },
        });
        // With no audit service the null-conditional gives null, which using var accepts, and the
        // save goes ahead unaudited.
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Cube, "Cube", cube.Name);
        var path = GetCubesFolder() + "/" + cube.Id + ".json";
        // The caller's object is changed too, so after the call it holds the same Etag as the
        // stored copy.
        cube.Etag = Utility.CreateId();
        _repositoryStorageService.SetItem(path, cube);
        // The cube Id is passed as args and reaches OnCubeUpdated listeners through the handler
        // above.
        _customerEventService.InvokeEvent(nameof(DatabaseRepositoryServiceRw) + "." + nameof(OnCubeUpdated), cube.Id);
    }

    public void DeleteCube(string id)
    {
        ContextualLoggerUtils.LogCall(_logger, this, new()
        {
            { nameof(id), id }
        });
        // Loading first makes an unknown id throw before the delete and supplies the name for the
        // audit context.
        var cube = GetCube(id);
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Cube, "Cube", cube.Name);
        var path = GetCubesFolder() + "/" + id + ".json";
        _repositoryStorageService.DeleteItem(path);
    }

    private string GetCubesFolder()
    {
        return $"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Cubes";
    }

    public void Dispose()
    {
        ContextualLoggerUtils.LogDisposal(_logger, this);
        _customerEventService.OnInvokeEvent -= OnCustomerEventServiceOnOnInvokeEvent;
    }

    public byte[] GetCubesExportAsZipBytes(MigrationModel exportMigrationModel)
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        using var _ = _auditService?.SetObjectContext(ObjectCategoryEnum.Cube, "CubesExport", string.Empty);

        var baseExportFolder = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Exports";
        // The folder name comes from local time to the second, with dots in place of colons.
        var exportPath = $"{baseExportFolder}/Export_{DateTime.Now:yyyy-MM-dd HH.mm.ss}";
        _repositoryStorageService.CreateFolder(exportPath + "/Cubes");
        foreach(var project in exportMigrationModel.SaveProjectModels)
        {
            var projectPath = exportPath + $"/Cubes/{project.Id}.json";
            // Each exported model gets a new Etag, and this also changes the caller's objects.
            project.Etag = Utility.CreateId();
            _repositoryStorageService.SetItem(projectPath, project);
        }
        // Only the Cubes subfolder is zipped, which gives the layout that
        // GetImportModelFromZipStream reads back.
        var bytes = _repositoryStorageService.GetZippedFilesAsBytes([
            exportPath + "/Cubes",
        ]);
        // The temporary folder is removed after the bytes are read; if an earlier step throws, the
        // folder is left in place.
        _repositoryStorageService.DeleteFolder(exportPath);
        return bytes;
    }

    public async Task<MigrationModel> GetImportModelFromZipStream(Stream zipStream)
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        var baseImportFolder = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Imports";
        var importPath = $"{baseImportFolder}/Import_{DateTime.Now:yyyy-MM-dd HH.mm.ss}";
        // The zip must hold its cubes under a Cubes folder for the read below to find them.
        await _repositoryStorageService.ImportZipStream(zipStream, importPath);

        var res = new MigrationModel();
        var saveProjectModels = _repositoryStorageService.GetItems<SaveCubeModel>(importPath + "/Cubes").ToList<ISaveProjectModel>();
        res.SaveProjectModels = saveProjectModels;

        // Nothing is saved here; the caller gets the models and decides what to store.
        _repositoryStorageService.DeleteFolder(importPath);
        return res;
    }
    
    public void OnImportCubes()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        // Publishes a navigation-update event with "False" as args. The handler in this class does
        // not react to this name.
        _customerEventService.InvokeEvent(nameof(DatabaseRepositoryServiceRw) + ".OnNavigationUpdated", false.ToString());
    }
}
