/*
 * Connects to a local MQTT broker with a managed MQTTnet client, sends runner messages as topics
 * built from workspace, execution and message type, and raises OnMessageReceived for matching
 * topics. The broker address comes from the settings repository through the public Start overload,
 * which passes on to a private Start that creates the client, subscribes and starts it.
 * CreateMqttClient wires the client's connection events to OnConnectionChange and its message
 * event to the topic parser. IssueMessage depends on a completed Start, because it drops messages
 * until _started is set, and Stop or Dispose release the client so that a later Start builds a new
 * one.
 */
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Protocol;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub.OnPrem
{
    /// <summary>
    /// Publishes and receives runner messages on topics
    /// "soltaro/runner/{workspace}/{execution}/{type}" through a local MQTT broker. It uses a
    /// managed client that reconnects on its own.
    /// </summary>
    public class MqttEventService : IEventService
    {
        private readonly ILogger _logger;
        private string _hostName;
        private int _port;
        private string _clientId;
        public event OnMessageReceivedEventHandler OnMessageReceived;
        public event Action<string> OnConnectionChange;
        /// <summary>
        /// Null until the first Start creates it and again after Stop or Dispose, which is why
        /// every use is null-checked.
        /// </summary>
        public IManagedMqttClient _mqttClient;
        /// <summary>
        /// Guards against a second Start running while one is still in progress; the nested call
        /// returns at once and does nothing.
        /// </summary>
        private bool _inStartCall;
        private string _clientPrefix;
        /// <summary>
        /// Set only once the client is running, so IssueMessage stays silent both during a Start
        /// and after a Start that threw.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Reports false when no client exists instead of throwing.
        /// </summary>
        public bool IsConnected => _mqttClient?.IsConnected == true;

        public MqttEventService(ILogger<IEventService> logger = null)
        {
            _logger = logger.GetLoggerOrDefault<IEventService>();
            _logger.LogConstruction(this);
        }

        public async Task IssueMessage(string messageFilter, string messageType, string workspaceId, string executionId, string messageText)
        {
            // Messages issued before Start completes, or after Stop, are dropped without error.
            if (_mqttClient == null || !_started)
            {
                return;
            }

            // For example workspace "ws1", execution "ex9" and type "status" give
            // "soltaro/runner/ws1/ex9/status", the shape the receive handler splits apart.
            var topic = $"soltaro/runner/{workspaceId}/{executionId}/{messageType}";
            // The managed client queues the message and sends it once a connection is available.
            await _mqttClient.EnqueueAsync(topic, messageText);
        }

        private void CreateMqttClient()
        {
            _logger.LogDebug("Creating MQTT Client");
            var mqttFactory = new MqttFactory();
            _mqttClient = mqttFactory.CreateManagedMqttClient();

            _mqttClient.DisconnectedAsync += args =>
            {
                OnConnectionChange?.Invoke("Client Disconnected " + args.ReasonString);
                return Task.CompletedTask;
            };

            _mqttClient.InternalClient.ConnectingAsync += args =>
            {
                OnConnectionChange?.Invoke("Client Connecting...");
                return Task.CompletedTask;
            };

            _mqttClient.ConnectionStateChangedAsync += args =>
            {
                OnConnectionChange?.Invoke("Client Connection Change");
                return Task.CompletedTask;
            };

            _mqttClient.ConnectedAsync += args =>
            {
                OnConnectionChange?.Invoke("Client Connected");
                _logger.LogInformation($"MQTT Connection {args.ConnectResult.ResultCode}");
                return Task.CompletedTask;
            };

            _mqttClient.ConnectingFailedAsync += args =>
            {
                OnConnectionChange?.Invoke("Client Connection Failed " + args.Exception.Message);
                _logger.LogError(args.Exception, "Failed to connect to MQTT server");
                return Task.CompletedTask;
            };

            _mqttClient.ApplicationMessageReceivedAsync += e =>
            {
                var topicParts = e.ApplicationMessage.Topic.Split("/");
                if (topicParts.Length < 2)
                {
                    return Task.CompletedTask;
                }

                // Only topics under the soltaro root are handled. Anything else is ignored.
                if (topicParts[0] != "soltaro")
                {
                    return Task.CompletedTask;
                }

                // For "soltaro/runner/ws1/ex9/status" the split gives workspace "ws1", execution
                // "ex9" and type "status" at indexes 2 to 4.
                if(topicParts[1] == "runner")
                {
                    var workspaceId = topicParts[2];
                    var executionId = topicParts[3];
                    var messageType = topicParts[4];
                    var body = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);

                    _logger.LogDebug("CloudEventService.OnMessageReceived customerId='' type={messageType} executionId={workspaceId} executionId={executionId}", messageType, workspaceId, executionId);

                    // The first argument is always an empty string, since these topics carry no
                    // customer part.
                    OnMessageReceived?.Invoke(string.Empty, messageType, workspaceId, executionId, body);
                }

                return Task.CompletedTask;
            };
        }

        public Task Start(string clientPrefix)
        {
            // Only the overload that takes the settings repository is supported here: the broker's
            // host and port come from the settings.
            throw new NotSupportedException();
        }

        public async Task Start(string clientPrefix, ISettingsRepositoryService settingsRepositoryService)
        {
            var settings = settingsRepositoryService.GetSettings();
            // In Development mode the broker is always on localhost, whatever host the settings
            // hold.
            var hostName = Globals.ApplicationMode == ApplicationModeEnum.Development ? "localhost" : settings.WebAppHost;

            // The broker listens one port above the web app, so a WebAppPort of 5000 gives 5001.
            await Start(clientPrefix, hostName, settings.WebAppPort + 1);
        }

        private async Task Start(string clientPrefix, string hostName, int portNumber)
        {
            if (_inStartCall) 
            {
                return;
            }

            _inStartCall = true;
            // Cleared first so that messages are dropped while the client is being started or
            // restarted.
            _started = false;

            try
            {
                if (_mqttClient == null)
                {
                    CreateMqttClient();
                }

                if (_mqttClient == null)
                {
                    return;
                }

                // An already running client is reused as it is; the new prefix, host and port are
                // not applied.
                if (_mqttClient.IsStarted)
                {
                    _started = true;
                    return;
                }

                if (string.IsNullOrEmpty(clientPrefix))
                {
                    throw new ArgumentNullException(nameof(clientPrefix));
                }

                if (string.IsNullOrEmpty(hostName))
                {
                    throw new Exception("Web Application Host has not been set.");
                }

                _clientPrefix = clientPrefix;
                _hostName = hostName;
                _port = portNumber;

                // A fresh id is made on every start, so two clients with the same prefix do not
                // take each other's session on the broker.
                _clientId = "rw_" + clientPrefix + "_client_" + Utility.CreateId();

                _logger.LogDebug($"Starting MQTT Client on port '{_port}'");
                var topicFilter = "soltaro/runner/#";
                // The managed client keeps this subscription and sends it to the broker once it
                // connects, so it can be made before StartAsync.
                await _mqttClient.SubscribeAsync(topicFilter);

                var options = new ManagedMqttClientOptionsBuilder()
                        .WithClientOptions(new MqttClientOptionsBuilder()
                            .WithTcpServer(_hostName, _port)
                            .WithClientId(_clientId)
                            .Build())
                        .WithAutoReconnectDelay(TimeSpan.FromSeconds(5))
                        .Build();
                await _mqttClient.StartAsync(options);

                _started = true;
                _logger.LogDebug("MQTT Client Started");
            }
            finally
            {
                _inStartCall = false;
            }

        }

        public async Task Stop()
        {
            if (_mqttClient != null)
            {
                await _mqttClient.StopAsync(true);
            }

            // Waits at most 10 seconds for the queued messages to drain before the client is
            // disposed.
            SpinWait.SpinUntil(() => _mqttClient == null || _mqttClient.PendingApplicationMessagesCount == 0, 10000);

            _mqttClient?.SafeDispose();
            // Clearing the field lets the next Start create a new client.
            _mqttClient = null;
        }

        public void Dispose()
        {
            // Disposes without a stop call and without waiting for queued messages, unlike Stop.
            _mqttClient?.SafeDispose();
            _mqttClient = null;
        }
    }
}
