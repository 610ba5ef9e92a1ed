/*
 * Maintains one outgoing hub connection to a cloud relay and exposes its traffic as callbacks. The
 * constructor builds the connection and wires its handlers. CheckConnection is meant to be called
 * repeatedly: it starts the connection only when settings are enabled and hold an API key, and it
 * records that key for the registration reply. Inbound commands surface through OnMessageReceived,
 * and replies go back through SendResult or SendError using the same message id. A settings change
 * clears the key and stops the connection, so the next CheckConnection reconnects with the new
 * values.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud
{
    public class CloudAPIService : ICloudAPIService
    {
        private readonly ICloudAPIRepositoryService _cloudAPIRepositoryService;
        private readonly IServerLicenseProvider _serverLicenseProvider;

        public Action OnConnectionClosed { get; set; }
        public Action<string, string, string, string> OnMessageReceived { get; set; }

        private readonly ILogger _logger;


        private readonly string HUB_URL = "https://api.cloudhub.example/signal";
        private readonly string APP_NAME = "SOLTARO";

        private readonly HubConnection _connection;

        /// <summary>
        /// The Connecting and Reconnecting states count as not connected.
        /// </summary>
        public bool Connected => _connection != null && _connection.State == HubConnectionState.Connected;

        /// <summary>
        /// Set by CheckConnection just before starting and cleared on a settings change; the
        /// RegisterRequest handler sends whatever value it holds at that moment.
        /// </summary>
        private string _connectedApiKey;

        public CloudAPIService(ICloudAPIRepositoryService cloudAPIRepositoryService,IServerLicenseProvider serverLicenseProvider,ILogger<ICloudAPIService> logger)
        {
            _cloudAPIRepositoryService = cloudAPIRepositoryService;
            _serverLicenseProvider = serverLicenseProvider;
            _logger = logger.GetLoggerOrDefault();

            // Subscribed here and removed in Dispose, so the handler does not outlive the service.
            _cloudAPIRepositoryService.OnSettingChanged += OnConfigurationChanged;

            _connection = new HubConnectionBuilder()
                .WithUrl(HUB_URL)
                .WithAutomaticReconnect()
                .Build();

            _connection.Closed += (error) =>
            {
                _logger.LogDebug($"Cloud Connector - Connection Closed");

                OnConnectionClosed?.Invoke();

                return Task.CompletedTask;
            };

            _connection.On<string, string, string, string>("ReceiveMessageFromCloud",
                (msgid, cmd, data, querystring) =>
                {
                    _logger.LogDebug($"Cloud Connector - ReceiveMessageFromCloud {msgid} - {cmd} - {data} - {querystring}");

                    OnMessageReceived?.Invoke(msgid, cmd, data, querystring);
                } );
            // When the hub asks for registration, the client answers with the app name, the
            // license key read at that moment and the API key stored when the connection started.
            _connection.On("RegisterRequest",  () =>
            {
                var serverLicense = _serverLicenseProvider.GetLicense();
                _logger.LogDebug($"Cloud Connector - RegisterRequest {APP_NAME}");
                                        _connection.InvokeAsync("RegisterClientOnCloud", APP_NAME, serverLicense.LicenseKey,_connectedApiKey);
            });


            _logger.LogConstruction(this);
        }

        public void ForceDisconnect()
        {
            _logger.LogDebug($"Cloud Connector - ForceDisconnect");
            // Wait blocks the caller until the stop completes.
            _connection?.StopAsync().Wait();
        }

        private void OnConfigurationChanged()
        {
            try
            {
                _logger.LogDebug($"Cloud Connector - OnConfigurationChanged");
                _connectedApiKey = string.Empty;
                // Stopping leaves the connection Disconnected, which is the one state in which
                // CheckConnection starts it again with the freshly read key.
                _connection?.StopAsync().Wait();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error processing OnConfigurationChanged");
            }
        }

        public async Task CheckConnection()
        {
            var settings = _cloudAPIRepositoryService.GetSettings();

            if (!settings.Enabled)
            {
                return;
            }

            var apiKey = settings.ApiKeyNew;
            if (string.IsNullOrEmpty(apiKey))
            {
                return;
            }

            // The Connecting, Connected and Reconnecting states are left alone. A start failure is
            // only logged, so the next call simply tries again.
            if (_connection.State == HubConnectionState.Disconnected)
            {
                _logger.LogDebug($"Cloud Connector - Not Connected");

                try
                {
                    _logger.LogDebug($"Cloud Connector - Connecting");
                    _connectedApiKey = apiKey;
                    await _connection.StartAsync();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed connecting to CloudConnector");
                }
            }
        }

        public void SendResult(string msgid, string result)
        {
            _logger.LogDebug($"Cloud Connector - Sending success for " + msgid + " - " + result);
            // msgid ties the reply to the id received through OnMessageReceived.
            _connection.InvokeAsync("SendResponseToCloud", msgid, result);
        }

        public void SendError(string msgid, string result)
        {
            _logger.LogDebug($"Cloud Connector - Sending error for " + msgid + " - " + result);
            _connection.InvokeAsync("SendErrorToCloud", msgid, result);
        }

        public void Dispose()
        {
            _logger.LogDisposal(this);
            _cloudAPIRepositoryService.OnSettingChanged -= OnConfigurationChanged;
        }
    }
}
