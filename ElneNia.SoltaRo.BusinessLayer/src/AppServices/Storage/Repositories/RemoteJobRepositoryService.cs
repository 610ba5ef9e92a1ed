/*
 * Keeps trigger entries for remotely executed jobs as JSON items in the Remote folder of
 * repository storage, one file per execution, named {id}_trigger.json. WriteJobEntry keys the file
 * by the configuration's ExecutionId, so GetJobEntry and DeleteJobEntry must be given that same id
 * as remoteId to reach it. Cleanup removes the whole folder, which discards every stored entry at
 * once.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class RemoteJobRepositoryService : IRemoteJobRepositoryService
{
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly ILogger _logger;

    public RemoteJobRepositoryService(IRepositoryStorageService repositoryStorageService, ILogger<IRemoteJobRepositoryService>? logger = null)
    {
        _repositoryStorageService = repositoryStorageService;
        _logger = logger.GetLoggerOrDefault<IRemoteJobRepositoryService>();
        _logger.LogConstruction(this);
    }

    public void Cleanup()
    {
        _logger.LogCall(this);
        _repositoryStorageService.DeleteFolder("Remote");
    }

    public void WriteJobEntry(JobInfoConfiguration jobInfoConfiguration)
    {
        // The execution id goes into the call log so that the write, read and delete of one run
        // can be correlated.
        _logger.LogCall(this, new Dictionary<string, string>() { { "executionId", jobInfoConfiguration.ExecutionId } });
        _repositoryStorageService.SetItem($"Remote/{jobInfoConfiguration.ExecutionId}_trigger.json", jobInfoConfiguration);
    }

    public JobInfoConfiguration GetJobEntry(string remoteId)
    {
        _logger.LogCall(this, new Dictionary<string, string>() { { "executionId", remoteId } });
        // Uses GetItem rather than GetItemOrCreate, so what a missing entry returns is left to the
        // storage service's GetItem.
        return _repositoryStorageService.GetItem<JobInfoConfiguration>($"Remote/{remoteId}_trigger.json");
    }

    public void DeleteJobEntry(string remoteId)
    {
        _logger.LogCall(this, new Dictionary<string, string>() { { "executionId", remoteId } });
        _repositoryStorageService.DeleteItem($"Remote/{remoteId}_trigger.json");
    }
}
