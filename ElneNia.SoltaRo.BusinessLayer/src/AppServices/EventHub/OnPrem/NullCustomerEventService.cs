/*
 * Meets the customer event service contract with members that do nothing: every event subscription
 * is discarded, so no handler is ever called, and each Issue and Invoke method returns an already
 * completed task without using its arguments.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem
{
    public class NullCustomerEventService : ICustomerEventService
    {
        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The empty add and remove accessors drop the handler, so subscribing or unsubscribing has
        /// no effect and needs no backing field; the same holds for every event below.
        /// </summary>
        public event OnJobInfoStatusUpdateEventHandler OnStatusUpdate
        {
            add { }
            remove { }
        }

        public event OnStatusUpdateEventHandler OnStatusComplete
        {
            add { }
            remove { }
        }

        public event OnStatusUpdateEventHandler OnStatusCancel
        {
            add { }
            remove { }
        }

        public event OnStatusUpdateEventHandler OnStatusPending
        {
            add { }
            remove { }
        }

        public event OnStatusUpdateEventHandler OnStatusLoading
        {
            add { }
            remove { }
        }

        public event OnMessageEventHandler OnMessageReceived
        {
            add { }
            remove { }
        }

        public event OnMessageEventHandler OnMessageSent
        {
            add { }
            remove { }
        }

        public event Action<string, string> OnInvokeEvent
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Returns Task.CompletedTask at once, so awaiting callers continue without delay and
        /// nothing is sent, whatever the ids, including null.
        /// </summary>
        public Task IssueCancel(string workspaceId, string executionId) => Task.CompletedTask;

        public Task IssuePending(string workspaceId, string executionId, string name) => Task.CompletedTask;

        public Task IssueLoading(string workspaceId, string executionId, string name) => Task.CompletedTask;

        public Task IssueStatus(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState remoteState) => Task.CompletedTask;

        public Task IssueComplete(string workspaceId, string executionId) => Task.CompletedTask;

        /// <summary>
        /// The eventArgs value is ignored, and OnInvokeEvent is never raised.
        /// </summary>
        public Task InvokeEvent(string eventName, string eventArgs = null) => Task.CompletedTask;
    }
}
