/*
 * Talks to the planning service's REST API through one lazily built HttpClient. The constructor
 * turns the address into a ConnectionConfiguration, whose Url becomes the client's base address.
 * Every call goes through Send, which attaches the current authorization header and throws on 401.
 * Typed reads go through Get, which deserializes the JSON and throws on any other failure status.
 * Reset drops the client, and optionally the credentials, under a lock and raises
 * ConnectionStateChanged, so the next call builds a fresh client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST
{
    /// <summary>
    /// REST connection to Pigment: one HttpClient, built on first use against the configured
    /// address, sending a bearer token or basic credentials; the browse calls read JSON from it.
    /// </summary>
    public class PigmentRestConnection : IPigmentConnection
    {
        public const string DefaultAddress = "https://pigment.app/";

        private readonly ILogger _logger;
        private readonly ICWHarLoggingFactory _harLoggingFactory;
        /// <summary>
        /// _lock guards creating and disposing _client. _authorization is read on every request, so
        /// a credential change applies to the next call without a new client.
        /// </summary>
        private readonly object _lock = new();
        private AuthenticationHeaderValue _authorization;
        private HttpClient _client;

        public PigmentRestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory, string address = null)
        {
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;
            var uri = new Uri(string.IsNullOrEmpty(address) ? DefaultAddress : address);
            Configuration = new ConnectionConfiguration
            {
                Address = uri.Host,
                PortNumber = uri.IsDefaultPort ? 0u : (uint)uri.Port,
                UseSsl = uri.Scheme == Uri.UriSchemeHttps,
                BasePath = uri.AbsolutePath,
                ContentType = "application/json",
            };
        }

        public IConnectionConfiguration Configuration { get; }

        /// <summary>
        /// Any status except 404 counts as available, so a server that answers the root with an
        /// error still reads as available.
        /// </summary>
        public bool Available => Probe("")?.StatusCode is { } status && status != HttpStatusCode.NotFound;

        /// <summary>
        /// A success on the account-info call proves both that the server is reachable and that the
        /// credentials are accepted.
        /// </summary>
        public bool Connected => Probe("users/UserManagement/AccountInfo")?.IsSuccessStatusCode == true;

        /// <summary>A server that cannot be reached gives null, so the status properties read false.</summary>
        private HttpResponseMessage Probe(string restCommand)
        {
            try
            {
                // The async send is waited on synchronously because the callers are property
                // getters, so every read of Available or Connected makes a new request.
                return Send(HttpMethod.Get, restCommand, null, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return null;
            }
        }

        public string Url => Configuration.GetServerUrl();

        public event EventHandler ConnectionStateChanged;

        public void Refresh()
        {
        }

        public void Reset(bool resetAuthentication = false)
        {
            lock (_lock)
            {
                if (resetAuthentication) _authorization = null;
                // The client was built with disposeHandler true, so disposing it also disposes the
                // logging and HTTP handlers beneath it.
                _client?.Dispose();
                _client = null;
            }
            // The event fires after the lock is released, on every Reset, whether or not a client
            // existed.
            ConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs { ConnectionStatus = Common.Application.ApiServices.ConnectionStatusChange.Reset });
        }

        public void ClearCredentials() => _authorization = null;

        public void SetCredentials(string userName, string password)
        {
            // An empty user name keeps whatever authorization is already set, including a bearer
            // token. Otherwise 'user:password' is encoded as UTF-8 and then Base64, so user 'a'
            // with password 'b' is sent as 'YTpi'. A null password counts as empty.
            _authorization = string.IsNullOrEmpty(userName) ? _authorization
                : new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));
        }

        /// <summary>An API token, sent as a bearer token in place of user and password.</summary>
        public void SetToken(string token)
        {
            // Replaces any basic credentials; whichever of SetToken and SetCredentials runs last
            // wins.
            _authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Blocks on the async Get, which throws RESTException when the request fails.
        /// </summary>
        public PigmentAccountInfo GetAccountInfo() => Get<PigmentAccountInfo>("users/UserManagement/AccountInfo").GetAwaiter().GetResult();

        public async Task<PigmentWorkspace> GetWorkspace(string workspaceId = null)
        {
            // Without an id, the workspace is taken from the account info.
            workspaceId ??= GetAccountInfo()?.WorkspaceId;
            return new PigmentWorkspace { Applications = await Get<List<PigmentApplication>>($"api/workspace/{workspaceId}/applications") };
        }

        public Task<List<PigmentApplicationList>> GetApplicationLists(string applicationId) => Get<List<PigmentApplicationList>>($"api/application/{applicationId}/lists");

        public Task<List<PigmentApplicationMetric>> GetApplicationMetrics(string applicationId) => Get<List<PigmentApplicationMetric>>($"api/application/{applicationId}/metrics");

        public Task<List<PigmentApplicationTable>> GetApplicationTables(string applicationId) => Get<List<PigmentApplicationTable>>($"api/application/{applicationId}/tables");

        public Task<List<PigmentApplicationView>> GetApplicationViews(string applicationId) => Get<List<PigmentApplicationView>>($"api/application/{applicationId}/views");

        public Task<List<PigmentApplicationScenario>> GetApplicationScenarios(string applicationId) => Get<List<PigmentApplicationScenario>>($"api/application/{applicationId}/scenarios");

        public Task<PigmentApplicationScenarioSettings> GetApplicationScenarioSettings(string applicationId) => Get<PigmentApplicationScenarioSettings>($"api/application/{applicationId}/scenarioSettings");

        public Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand) => ExecuteGetCommandAsync(restCommand, CancellationToken.None);

        public Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand, CancellationToken cancellationToken) => Send(HttpMethod.Get, restCommand, null, cancellationToken);

        public Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand) => ExecuteDeleteCommandAsync(restCommand, CancellationToken.None);

        public Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand, CancellationToken cancellationToken) => Send(HttpMethod.Delete, restCommand, null, cancellationToken);

        public Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent) => ExecutePostCommandAsync(restCommand, requestContent, CancellationToken.None);

        public Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken) => Send(HttpMethod.Post, restCommand, requestContent, cancellationToken);

        public Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent) => ExecutePatchCommandAsync(restCommand, requestContent, CancellationToken.None);

        public Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken) => Send(HttpMethod.Patch, restCommand, requestContent, cancellationToken);

        /// <summary>
        /// Disposing also forgets the credentials and raises ConnectionStateChanged.
        /// </summary>
        public void Dispose() => Reset(true);

        private async Task<T> Get<T>(string restCommand)
        {
            var response = await ExecuteGetCommandAsync(restCommand).ConfigureAwait(false);
            // The body is read before the status check so that a failure's response text can be
            // carried as the inner exception.
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new RESTException($"Pigment request '{restCommand}' failed with {(int)response.StatusCode}", new Exception(content));
            // A success with an empty body deserializes to null.
            return JsonConvert.DeserializeObject<T>(content);
        }

        private async Task<HttpResponseMessage> Send(HttpMethod method, string restCommand, HttpContent content, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, restCommand) { Content = content };
            // The header is set per request rather than on DefaultRequestHeaders, so changing
            // credentials needs no new client.
            request.Headers.Authorization = _authorization;
            var response = await GetHttpClient().SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only 401 throws here. Other error statuses are returned for the caller to inspect,
            // as Get and the status properties do.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new RESTException($"Pigment refused the credentials ({(int)response.StatusCode})");
            return response;
        }

        private HttpClient GetHttpClient()
        {
            lock (_lock)
            {
                if (_client != null) return _client;
                // Handler settings are read only when the client is built, so later configuration
                // changes take effect only after a Reset.
                var handler = new HttpClientHandler { UseCookies = Configuration.UseCookies };
                if (Configuration.AcceptAllCertificates)
                    handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
                // The HAR logging handler wraps the HTTP handler, so every request and response
                // passes through it.
                _harLoggingFactory.LoggerName = "Pigment";
                _client = new HttpClient(_harLoggingFactory.GetDelegatingHandler(handler), true) { BaseAddress = new Uri(Url) };
                // Every request asks for JSON in its Accept header.
                _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Configuration.ContentType));
                return _client;
            }
        }
    }
}
