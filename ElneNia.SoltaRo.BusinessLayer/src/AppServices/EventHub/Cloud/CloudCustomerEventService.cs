/*
 * Turns job lifecycle calls into messages for one customer on a shared event service and raises
 * typed events for the messages that come back. The customer id is read once from the customer
 * info provider. It is the filter on every outgoing message and the only filter accepted on
 * incoming ones. The constructor subscribes ProcessMessage to the event service, and Dispose
 * removes it. Status and completion messages are also passed to the audit job execution service
 * after they are sent.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;


namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.Cloud
{
    public class CloudCustomerEventService : ICustomerEventService
    {
        private readonly IEventService _eventService;
        private readonly IAuditJobExecutionService _auditJobExecutionService;
        protected readonly ILogger _logger;
        private readonly string? _customerId;

        public event OnJobInfoStatusUpdateEventHandler OnStatusUpdate;
        public event OnStatusUpdateEventHandler OnStatusComplete;
        public event OnStatusUpdateEventHandler OnStatusCancel;
        public event OnStatusUpdateEventHandler OnStatusPending;
        public event OnStatusUpdateEventHandler OnStatusLoading;
        public event OnMessageEventHandler OnMessageReceived;
        public event OnMessageEventHandler OnMessageSent;

        public event Action<string, string>? OnInvokeEvent;


        public CloudCustomerEventService(IEventService eventService, ICustomerInfoProvider customerInfoProvider, IAuditJobExecutionService auditJobExecutionService, ILogger<ICustomerEventService>? logger = null)
        {
            _customerId = customerInfoProvider?.CustomerId;
            _eventService = eventService;
            _auditJobExecutionService = auditJobExecutionService;
            _eventService.OnMessageReceived += ProcessMessage;
            _logger = logger.GetLoggerOrDefault<ICustomerEventService>();
            _logger.LogConstruction(this);
        }

        /// <summary>
        /// Raises OnMessageReceived for every accepted message, then the event for its type. A type
        /// other than the six handled here raises only OnMessageReceived. An exception from parsing
        /// or from a handler ends work on that message and is not passed back to the event service.
        /// </summary>
        protected void ProcessMessage(string messageFilter, string messageType, string workspaceId, string executionId, string messageText)
        {
            try
            {
                // Only consider our own messages
                if (messageFilter != _customerId)
                    return;

                if (string.IsNullOrEmpty(messageType) || string.IsNullOrEmpty(executionId))
                    return;

                _logger.LogDebug("CloudCustomerEventService.OnMessageReceived filter={messageFilter} type={messageType} executionId={executionId} messageText={messageText}", messageFilter, messageType, executionId, messageText?.Truncate(100));
                OnMessageReceived?.Invoke(messageType, workspaceId, executionId);
                if (messageType == "CANCEL")
                    OnStatusCancel?.Invoke(workspaceId, executionId, messageText);
                else if (messageType == "COMPLETE")
                    OnStatusComplete?.Invoke(workspaceId, executionId, messageText);
                else if (messageType == "STATUS")
                {
                    // The text is the JSON that IssueStatus writes with the same KnownTypesBinder
                    // settings, so both sides must use those settings; a null result raises
                    // nothing.
                    var newState = JsonConvert.DeserializeObject<RemoteJobInfoState>(messageText!, KnownTypesBinder.JsonSettings);
                    if (newState != null)
                        OnStatusUpdate?.Invoke(workspaceId, executionId, newState);
                }
                else if (messageType == "PENDING")
                    OnStatusPending?.Invoke(workspaceId, executionId, messageText);
                else if (messageType == "LOADING")
                    OnStatusLoading?.Invoke(workspaceId, executionId, messageText);
                else if (messageType == "EVENT")
                    OnInvokeEvent?.Invoke(executionId, messageText);
            }
            catch (Exception ex)
            {
                return;
            }
        }


        public async Task IssueCancel(string workspaceId, string executionId)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' cancel issued", executionId);
            // OnMessageSent fires before the send, so listeners see it even if IssueMessage then
            // throws.
            OnMessageSent?.Invoke("CANCEL", workspaceId, executionId);
            await _eventService.IssueMessage(_customerId, "CANCEL", workspaceId, executionId, null);
        }

        public async Task IssuePending(string workspaceId, string executionId, string name)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' pending issued", executionId);
            OnMessageSent?.Invoke("PENDING", workspaceId, executionId);
            await _eventService.IssueMessage(_customerId, "PENDING", workspaceId, executionId, name);
        }

        public async Task IssueLoading(string workspaceId, string executionId, string name)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' loading issued", executionId);
            OnMessageSent?.Invoke("LOADING", workspaceId, executionId);
            await _eventService.IssueMessage(_customerId, "LOADING", workspaceId, executionId, name);
        }

        /// <summary>
        /// The state is sent as JSON first and the audit entry is updated afterwards, so a failed
        /// send leaves the audit entry unchanged.
        /// </summary>
        public async Task IssueStatus(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState remoteState)
        {
            _logger.LogCall(this);
            OnMessageSent?.Invoke("STATUS", jobInfoConfiguration.WorkspaceId, remoteState.ExecutionId);
            var remoteStateJson = JsonConvert.SerializeObject(remoteState, KnownTypesBinder.JsonSettings);
            await _eventService.IssueMessage(_customerId, "STATUS", jobInfoConfiguration.WorkspaceId, remoteState.ExecutionId, remoteStateJson);

            await _auditJobExecutionService.UpdateEntry(jobInfoConfiguration, remoteState);
        }

        /// <summary>
        /// Completion is sent before the audit service commits its final entry, and errors from
        /// either step go to the caller.
        /// </summary>
        public async Task IssueComplete(string workspaceId, string executionId)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' complete issued", executionId);
            OnMessageSent?.Invoke("COMPLETE", workspaceId, executionId);
            await _eventService.IssueMessage(_customerId, "COMPLETE", workspaceId, executionId, null);

            // Commit the final entry of execution time to the audit service
            await _auditJobExecutionService.CommitFinalEntry();
        }

        /// <summary>
        /// Unlike the Issue methods, this logs errors instead of throwing and raises no
        /// OnMessageSent. The null workspace leaves an empty slot in the message.
        /// </summary>
        public async Task InvokeEvent(string eventName, string? eventArgs)
        {
            try
            {
                _logger.LogDebug("CloudCustomerEventService.InvokeEvent filter={messageFilter} type='EVENT' eventName={eventName} eventArgs={eventArgs}", _customerId, eventName, eventArgs?.Truncate(100));
                await _eventService.IssueMessage(_customerId, "EVENT", null, eventName, eventArgs);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error raising event '" + eventName + "'");
            }
        }

        /// <summary>
        /// Removing the handler stops the event service from holding a reference to this instance
        /// and calling it after disposal.
        /// </summary>
        public void Dispose()
        {
            _logger.LogDisposal(this);
            _eventService.OnMessageReceived -= ProcessMessage;
        }
    }
}
