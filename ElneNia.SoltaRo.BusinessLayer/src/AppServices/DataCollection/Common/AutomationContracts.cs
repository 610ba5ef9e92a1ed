using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;

/// <summary>
/// Queues trigger states and runs the matching automation tasks of running projects.
/// </summary>
public interface ITriggerRoutingService
{
    void Trigger(ITriggerStateInfo stateInfo);
    Task RunQueue(CancellationToken cancellationToken);
}

/// <summary>
/// A trigger of an automation task; CheckTrigger gives a context when the state matches, else null.
/// </summary>
public interface IDataCollectionTrigger
{
    string TriggerTypeId { get; }
    ITriggerSaveModel ToSaveModel();
    string GetDescription();
    string GetDisplayName();
    ITriggerContextInfo CheckTrigger(string projectId, ITriggerStateInfo stateInfo, ITriggerStorageService triggerStorageService, ILogger logger);
}

/// <summary>
/// The action of an automation task, run with the matched trigger's context.
/// </summary>
public interface IDataCollectionAction
{
    string ActionTypeId { get; }
    IActionSaveModel ToSaveModel();
    Task<IActionResultInfo> ExecuteAction(ITriggerContextInfo contextInfo, IServiceProvider serviceProvider, ILogger logger);
}

/// <summary>
/// Per-trigger property bags kept with the project (e.g. a schedule's last run time).
/// </summary>
public interface ITriggerStorageService
{
    PropertyStorageBag GetStorageBag(string projectId, string storageId);
    void SetStorageBag(string projectId, string storageId, PropertyStorageBag storageBag);
}
