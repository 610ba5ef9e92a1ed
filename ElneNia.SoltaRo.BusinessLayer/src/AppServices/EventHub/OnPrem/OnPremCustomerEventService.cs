/*
 * Implements the same customer event contract as the cloud service but with no customer filter and
 * no audit calls. Every outgoing message carries an empty filter, and every incoming message is
 * accepted whatever its filter. The constructor subscribes ProcessMessage to the event service,
 * and Dispose removes it. ProcessMessage checks the type and execution id, raises
 * OnMessageReceived, and then raises the event for the type. The Issue methods raise OnMessageSent
 * before they hand the message to the event service.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem
{
    public class OnPremCustomerEventService : ICustomerEventService
    {
        private readonly IEventService _eventService;
        protected readonly ILogger _logger;

        public event OnJobInfoStatusUpdateEventHandler OnStatusUpdate;
        public event OnStatusUpdateEventHandler OnStatusComplete;
        public event OnStatusUpdateEventHandler OnStatusCancel;
        public event OnStatusUpdateEventHandler OnStatusPending;
        public event OnStatusUpdateEventHandler OnStatusLoading;
        public event OnMessageEventHandler OnMessageReceived;
        public event OnMessageEventHandler OnMessageSent;

        public event Action<string, string>? OnInvokeEvent;

        public OnPremCustomerEventService(IEventService eventService, ILogger<ICustomerEventService>? logger = null)
        {
            _eventService = eventService;
            _eventService.OnMessageReceived += ProcessMessage;
            _logger = logger.GetLoggerOrDefault<ICustomerEventService>();
            _logger.LogConstruction(this);
        }

        /// <summary>
        /// The filter is not checked, so a message from any sender on the event service is
        /// processed, including one that carries a customer id.
        /// </summary>
        protected void ProcessMessage(string messageFilter, string messageType, string workspaceId, string executionId, string messageText)
        {
            try
            {
                if (string.IsNullOrEmpty(messageType) || string.IsNullOrEmpty(executionId))
                    return;

                _logger.LogDebug("EventService.OnMessageReceived filter={messageFilter} type={messageType} executionId={executionId}", messageFilter, messageType, executionId);
                OnMessageReceived?.Invoke(messageType, workspaceId, executionId);
                // These type strings must match the ones the Issue methods send. An unknown type
                // raises only OnMessageReceived.
                if (messageType == "CANCEL")
                    OnStatusCancel?.Invoke(workspaceId, executionId, messageText);
                else if (messageType == "COMPLETE")
                    OnStatusComplete?.Invoke(workspaceId, executionId, messageText);
                else if (messageType == "STATUS")
                {
                    // Reads the JSON that IssueStatus writes with the same KnownTypesBinder
                    // settings; a null result raises nothing.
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
            OnMessageSent?.Invoke("CANCEL", workspaceId, executionId);
            // The filter is always empty here, since instances of this class do not check it on
            // receipt.
            await _eventService.IssueMessage(string.Empty, "CANCEL", workspaceId, executionId, null);
        }

        public async Task IssuePending(string workspaceId, string executionId, string name)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' pending issued", executionId);
            OnMessageSent?.Invoke("PENDING", workspaceId, executionId);
            await _eventService.IssueMessage(string.Empty, "PENDING", workspaceId, executionId, name);
        }

        public async Task IssueLoading(string workspaceId, string executionId, string name)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' loading issued", executionId);
            OnMessageSent?.Invoke("LOADING", workspaceId, executionId);
            await _eventService.IssueMessage(string.Empty, "LOADING", workspaceId, executionId, name);
        }

        /// <summary>
        /// The state goes out as JSON, and no audit entry is written, unlike in the cloud service.
        /// </summary>
        public async Task IssueStatus(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState remoteState)
        {
            _logger.LogCall(this);
            OnMessageSent?.Invoke("STATUS", jobInfoConfiguration.WorkspaceId, remoteState.ExecutionId);
            var remoteStateJson = JsonConvert.SerializeObject(remoteState, KnownTypesBinder.JsonSettings);
            await _eventService.IssueMessage(string.Empty, "STATUS", jobInfoConfiguration.WorkspaceId, remoteState.ExecutionId, remoteStateJson);
        }

        /// <summary>
        /// Only sends the completion; no final audit entry is committed.
        /// </summary>
        public async Task IssueComplete(string workspaceId, string executionId)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' complete issued", executionId);
            OnMessageSent?.Invoke("COMPLETE", workspaceId, executionId);
            await _eventService.IssueMessage(string.Empty, "COMPLETE", workspaceId, executionId, null);
        }

        /// <summary>
        /// Errors are logged, not thrown, and no OnMessageSent is raised. The workspace slot is
        /// "global", and the event name travels in the execution id slot, which ProcessMessage
        /// passes to OnInvokeEvent.
        /// </summary>
        public async Task InvokeEvent(string eventName, string? eventArgs)
        {
            try
            {
                _logger.LogDebug("CloudCustomerEventService.InvokeEvent filter={messageFilter} type='EVENT' eventName={eventName} eventArgs={eventArgs}", string.Empty, eventName, eventArgs?.Truncate(100));
                await _eventService.IssueMessage(string.Empty, "EVENT", "global", eventName, eventArgs);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error raising event '" + eventName + "'");
            }
        }

        /// <summary>
        /// Removes only the handler, since this instance holds nothing else that needs releasing.
        /// </summary>
        public void Dispose()
        {
            _eventService.OnMessageReceived -= ProcessMessage;
        }
    }
}
