/*
 * Connects to an Azure Web PubSub hub over a websocket to broadcast and receive job messages. Each
 * message is a '#'-delimited string of filter, type, workspace id, execution id and optional text.
 * Start must run before IssueMessage or Stop, because it builds both the service client used for
 * sending and the websocket client used for receiving. Incoming text is split by ParseNextPart and
 * raised through OnMessageReceived, and connection changes are reported through
 * OnConnectionChange. A timer task registered in the constructor calls CheckConnection to restart
 * a client that has stopped, and Dispose releases the client and the timer entry.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System.Net.WebSockets;
using Azure;
using Azure.Core;
using Azure.Messaging.WebPubSub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using Websocket.Client;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.Cloud
{
    public class AzurePubSubEventService : IEventService
    {
        private readonly ICloudConfiguration _cloudConfig;
        private readonly ISecureTokenService _secureTokenService;

        protected readonly ILogger _logger;
        private WebsocketClient? _client;
        private readonly TimerTaskItem _timerEntry;
        private WebPubSubServiceClient? _serviceClient;

        /// <summary>
        /// Reads the current websocket client, so the value only has meaning after Start has
        /// created one.
        /// </summary>
        public bool IsConnected => _client!.IsRunning;

        public event OnMessageReceivedEventHandler OnMessageReceived;
        public event Action<string>? OnConnectionChange;

        /// <summary>
        /// This overload takes a settings repository but throws, so starting goes through
        /// Start(string?).
        /// </summary>
        public Task Start(string clientPrefix, ElneNia.SoltaRo.Plugin.Common.Application.Settings.ISettingsRepositoryService settingsRepositoryService)
        {
            throw new NotSupportedException();
        }

        public AzurePubSubEventService(ICloudConfiguration cloudConfig, ISecureTokenService secureTokenService, ITimerTaskService timerTaskService, ILogger<IEventService>? logger = null)
        {
            _cloudConfig = cloudConfig;
            _secureTokenService = secureTokenService;
            _logger = logger.GetLoggerOrDefault<IEventService>();
            // Registers CheckConnection as a recurring timer task with an interval value of 60,
            // and keeps the returned entry so Dispose can release it.
            _timerEntry = timerTaskService.RegisterService("CloudEventService", "CheckConnection", "Checks the EventService for connection status", 60, CheckConnection);
            _logger.LogConstruction(this);
        }

        /// <summary>
        /// Replaces any existing connection in this order: stop and dispose the old client, read
        /// the hub key, build the service client, ask it for a client access URI, and open a
        /// websocket to that URI.
        /// </summary>
        public async Task Start(string? clientPrefix)
        {
            _logger.LogCall(this);
            if (_client != null)
            {
                // Errors while stopping the old client are ignored, so a broken previous
                // connection does not block creating the new one.
                try
                {
                    _logger.LogDebug("Event service destroying previous client.");
                    await _client.Stop(WebSocketCloseStatus.NormalClosure, "Thank you. -SoltaRo");
                    _client.SafeDispose();
                    _client = null;
                }
                catch (Exception) { }
            }

            // The key is fetched on every Start, so a restart from CheckConnection reads it again.
            var eventServiceKey = await _secureTokenService.GetTokenAsync(SecureTokenService.EventServiceKey);

            _serviceClient = new WebPubSubServiceClient(new Uri(_cloudConfig.EventServiceEndpoint), _cloudConfig.EventServiceStatusHub,
                new AzureKeyCredential(eventServiceKey),
                new WebPubSubServiceClientOptions(WebPubSubServiceClientOptions.ServiceVersion.V2021_10_01));

            var eventServiceurl = await _serviceClient.GetClientAccessUriAsync();
            _client = new WebsocketClient(eventServiceurl);
            // Handlers are subscribed before Start, so messages and reconnection notices that
            // arrive right after connecting are not missed.
            _client.MessageReceived.Subscribe(OnPubSubMessageReceived);
            _client.DisconnectionHappened.Subscribe(info =>
            {
                OnConnectionChange?.Invoke($"Event service disconnected. {info.CloseStatus} {info.Type} {info.CloseStatusDescription}");
                _logger.LogError(info.Exception, $"Event service disconnected. {info.CloseStatus} {info.Type} {info.CloseStatusDescription}");
            });
            _client.ReconnectionHappened.Subscribe(info =>
            {
                OnConnectionChange?.Invoke($"Event service reconnected. {info.Type}");
                _logger.LogDebug($"Event service reconnected. {info.Type}");
            });
            _logger.LogDebug("Starting Event Service '{url}'", eventServiceurl);
            OnConnectionChange?.Invoke($"Starting Event Service '{eventServiceurl}'");
            await _client.Start();
        }


        /// <summary>
        /// Closes the websocket but keeps the client object; because it is then neither started nor
        /// running, the next CheckConnection tick rebuilds it through Start.
        /// </summary>
        public async Task Stop()
        {
            _logger.LogCall(this);
            _logger.LogDebug("Stopping Event Service");
            OnConnectionChange?.Invoke("Stopping Event Service");
            await _client!.Stop(WebSocketCloseStatus.NormalClosure, "Thank you. -SoltaRo");
        }

        /// <summary>
        /// A missing client counts as nothing to check, and a client that is both started and
        /// running counts as healthy; any other state calls Start(null). Failures are logged, and
        /// the next tick tries again.
        /// </summary>
        private async Task CheckConnection()
        {
            try
            {
                if (_client == null || (_client.IsRunning && _client.IsStarted))
                {
                    _logger.LogDebug("Event service is connected.");
                    return;
                }
                _logger.LogDebug("Event service is not connected.");
                await Start(null);
                _logger.LogDebug($"Restart complete. IsRunning={_client!.IsRunning}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Event service failed to reconnect.");
            }
        }

        /// <summary>
        /// Takes four leading parts and keeps the remainder as text; for example
        /// "c1#STATUS#w1#e9#{json}" gives customer c1, type STATUS, workspace w1, execution e9 and
        /// text {json}. Any '#' inside the text survives, because only four splits are made.
        /// </summary>
        private void OnPubSubMessageReceived(ResponseMessage message)
        {
            try
            {
                string? msg = message.Text;
                // Message parts are '#' delimited
                var parseResult = ParseNextPart(msg!);
                var customerId = parseResult.Item1;
                msg = parseResult.Item2;

                parseResult = ParseNextPart(msg!);
                var messageType = parseResult.Item1;
                msg = parseResult.Item2;

                parseResult = ParseNextPart(msg!);
                var workspaceId = parseResult.Item1;
                msg = parseResult.Item2;

                parseResult = ParseNextPart(msg!);
                var executionId = parseResult.Item1;
                msg = parseResult.Item2;

                // A message with no type or no execution id is dropped; for example "c1#CANCEL"
                // leaves the execution id null.
                if (string.IsNullOrEmpty(messageType) || string.IsNullOrEmpty(executionId))
                    return;

                _logger.LogDebug("CloudEventService.OnMessageReceived customerId={customerId} type={messageType} workspaceId={workspaceId} executionId={executionId}", customerId, messageType, workspaceId, executionId);
                OnMessageReceived?.Invoke(customerId!, messageType, workspaceId, executionId, msg); // JSON parameters use this
            }
            catch (Exception ex)
            {
                return;
            }
        }


        /// <summary>
        /// Builds the same layout that OnPubSubMessageReceived parses and sends it to every
        /// connection on the hub, so receivers filter on the first part. A null workspace leaves an
        /// empty slot, so filter c1, type EVENT and id n give "c1#EVENT##n".
        /// </summary>
        public async Task IssueMessage(string? messageFilter, string messageType, string? workspaceId, string executionId, string? messageText)
        {
            _logger.LogCall(this);
            _logger.LogDebug("Job '{executionId}' {messageType} issued for customer '{messageFilter}'", executionId, messageType, messageFilter);
            var msg = $"{messageFilter}#{messageType}#{workspaceId}#{executionId}";
            // The text part is added only when present, so a receiver of "c1#CANCEL#w1#e9" gets
            // null text.
            if (!string.IsNullOrEmpty(messageText))
                msg += $"#{messageText}";

            await _serviceClient!.SendToAllAsync(msg);
        }

        public void Dispose()
        {
            _logger.LogDisposal(this);
            _client.SafeDispose();
            _timerEntry?.SafeDispose();
        }

        /// <summary>
        /// Returns the part before the first '#' and the rest after it. With no '#' the whole text
        /// is the part and the rest is null. Null or empty input gives (null, null), so every later
        /// part is null as well.
        /// </summary>
        private (string?, string?) ParseNextPart(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return (null, null);

            var idx = text.IndexOf("#");
            if (idx < 0)
                return (text, null);

            var part = text.Substring(0, idx);
            text = text.Substring(idx + 1);
            return (part, text);
        }
    }
}
