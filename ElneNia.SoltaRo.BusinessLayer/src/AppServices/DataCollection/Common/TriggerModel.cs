namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;

/// <summary>
/// What happened: queued by ITriggerRoutingService and offered to every trigger of the same
/// TriggerTypeId.
/// </summary>
public interface ITriggerStateInfo
{
    string TriggerTypeId { get; }
    string InvokeContactId { get; }
    string InvokeUserAccountId { get; }
}

/// <summary>
/// A trigger that matched, handed to the task's action and recorded in the project activity.
/// </summary>
public interface ITriggerContextInfo
{
    string TriggerTypeId { get; }
    string InvokeContactId { get; }
    string InvokeUserAccountId { get; }
    string ProjectId { get; }
    object ToActivityServiceModel();
}

/// <summary>
/// Takes the type id and the invoking contact or account from the state that matched.
/// </summary>
public abstract class BaseTriggerContextInfo : ITriggerContextInfo
{
    protected BaseTriggerContextInfo()
    {
    }

    protected BaseTriggerContextInfo(ITriggerStateInfo stateInfo, string projectId)
    {
        TriggerTypeId = stateInfo.TriggerTypeId;
        InvokeContactId = stateInfo.InvokeContactId;
        InvokeUserAccountId = stateInfo.InvokeUserAccountId;
        ProjectId = projectId;
    }

    public string TriggerTypeId { get; set; }
    public string InvokeContactId { get; set; }
    public string InvokeUserAccountId { get; set; }
    public string ProjectId { get; set; }

    public virtual object ToActivityServiceModel()
    {
        return this;
    }
}

/// <summary>
/// What an automation action returns.
/// </summary>
public interface IActionResultInfo
{
    string TriggerTypeId { get; }
}
