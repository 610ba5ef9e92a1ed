/*
 * Loads and saves property storage bags as JSON items in a project's TriggerStorage folder. The
 * folder is built from the repository service's public GetProjectFolder, so bags sit under the
 * same workspace-scoped project root as forms and locks. Reads and writes go directly to the
 * repository storage service. For example, project p1 and storage id t1 map to
 * .../Projects/p1/TriggerStorage/t1.json.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;

public class TriggerStorageService : ITriggerStorageService
{
    private readonly IDataCollectionRepositoryService _dataCollectionRepositoryService;
    private readonly ILogger _logger;
    private readonly IRepositoryStorageService _repositoryStorageService;

    public TriggerStorageService(
        IDataCollectionRepositoryService dataCollectionRepositoryService,
        IRepositoryStorageService repositoryStorageService,
        ILogger<IDatasourceRepositoryService>? logger = null)
    {
        _dataCollectionRepositoryService = dataCollectionRepositoryService;
        _repositoryStorageService = repositoryStorageService;
        _logger = _logger = logger.GetLoggerOrDefault();

        this._logger.LogConstruction(this);
    }

    public PropertyStorageBag GetStorageBag(string projectId, string storageId)
    {
        var fileName = GetTriggerStorageFile(projectId, storageId);
        var container = _repositoryStorageService.GetItem<SavePropertyStorageBag>(fileName);
        if (container == null)
        {
            container = new SavePropertyStorageBag();
            container.Id = storageId;
        }

        return new PropertyStorageBag(container);
    }

    public void SetStorageBag(string projectId, string storageId, PropertyStorageBag storageBag)
    {
        var fileName = GetTriggerStorageFile(projectId, storageId);
        // Writes the PropertyStorageBag itself, while GetStorageBag reads the same file back as a
        // SavePropertyStorageBag, so the two JSON shapes must stay compatible.
        _repositoryStorageService.SetItem(fileName, storageBag);
    }


    private string GetTriggerStorageFile(string projectId, string triggerId)
    {
        return GetTriggerStorageFolder(projectId) + "/" + triggerId + ".json";
    }

    private string GetTriggerStorageFolder(string projectId)
    {
        return _dataCollectionRepositoryService.GetProjectFolder(projectId) + "/TriggerStorage";
    }
}
