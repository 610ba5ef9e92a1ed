/*
 * Declares delegate shapes and a disposable service that publishes job execution status and
 * messages keyed by workspace and execution id. Each Issue method returns a Task and pairs by name
 * with an OnStatus event: pending, loading, status, complete and cancel.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub
{
    public delegate void OnStatusUpdateEventHandler(string workspaceId, string executionId, string name);
    /// <summary>
    /// Unlike the other status handlers, this one takes the nullable remote job state in place of a
    /// name; OnStatusUpdate uses it, matching IssueStatus's nullable state argument.
    /// </summary>
    public delegate void OnJobInfoStatusUpdateEventHandler(string workspaceId, string executionId, RemoteJobInfoState? remoteJobInfoState);
    public delegate void OnMessageEventHandler(string messageType, string workspaceId, string executionId);

    public interface ICustomerEventService : IDisposable
    {
        event OnJobInfoStatusUpdateEventHandler? OnStatusUpdate;
        event OnStatusUpdateEventHandler? OnStatusComplete;
        event OnStatusUpdateEventHandler? OnStatusCancel;
        event OnStatusUpdateEventHandler? OnStatusPending;
        event OnStatusUpdateEventHandler? OnStatusLoading;

        event OnMessageEventHandler? OnMessageReceived;
        event OnMessageEventHandler? OnMessageSent;

        /// <summary>
        /// Carries an event name and optional arguments, the same two values InvokeEvent takes,
        /// whose arguments default to null.
        /// </summary>
        event Action<string, string?>? OnInvokeEvent;

        Task IssueCancel(string workspaceId, string executionId);
        Task IssuePending(string workspaceId, string executionId, string name);
        Task IssueLoading(string workspaceId, string executionId, string name);
        Task IssueStatus(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState? remoteState);
        Task IssueComplete(string workspaceId, string executionId);
        Task InvokeEvent(string eventName, string? eventArgs = null);
    }
}
