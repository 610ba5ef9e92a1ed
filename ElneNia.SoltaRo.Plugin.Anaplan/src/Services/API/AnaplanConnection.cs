/*
 * Holds one authenticated HTTP session to the planning service's REST API and sends every command
 * through it. Each Execute*CommandAsync overload ends in Send, which calls Login first. Login
 * posts the credentials once under _lock and caches the token and customer id until Reset clears
 * them. GetClient builds one HttpClient lazily, and both login and commands share it; Reset and
 * Dispose drop it so the next call builds a fresh one. SetCredentials always resets
 * authentication, and ConnectionStateChanged reports Reset after each Reset and Connected after
 * each fresh login.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using StatusChange = ElneNia.SoltaRo.Plugin.Common.Application.ApiServices.ConnectionStatusChange;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API;

/// <summary>
/// REST connection to one data center of the planning service. It logs in on first use: the user
/// name and password go as Basic authentication to the auth endpoint, whose answer holds a token
/// (sent as a Bearer token with every command) and the customer's id.
/// </summary>
public class AnaplanConnection : IConnection
{
    /// <summary>
    /// Used as the login request URI as it stands; the shared client has no base address, so this
    /// must be a full URL and not a path under Url.
    /// </summary>
    private readonly string _authEndpoint;
    private readonly ILogger _logger;
    private readonly ICWHarLoggingFactory _harLoggingFactory;
    /// <summary>
    /// Guards _client, _token and _customerToken. Login takes it and then calls GetClient, which
    /// takes it again; this works because C# locks are re-entrant for the same thread.
    /// </summary>
    private readonly object _lock = new();
    private HttpClient _client;
    private string _userName;
    private string _password;
    /// <summary>
    /// Null means not logged in: Send and GetCustomerToken log in while it is null, and Available
    /// and Connected are derived from it.
    /// </summary>
    private string _token;
    private string _customerToken;

    public IConnectionConfiguration Configuration { get; }
    /// <summary>
    /// Both flags only reflect a cached token; the server is not asked.
    /// </summary>
    public bool Available => _token != null;
    public bool Connected => _token != null;
    public string Url => Configuration.GetServerUrl();

    public event EventHandler ConnectionStateChanged;

    /// <summary>
    /// The host is the data center's address (with scheme and port where it is not https on the
    /// default port); the endpoint is the path under it, and may be empty.
    /// </summary>
    public AnaplanConnection(string authEndpoint, string host, string endpoint, ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        _authEndpoint = authEndpoint;
        _logger = logger;
        _harLoggingFactory = harLoggingFactory;
        // The other settings keep their defaults, so the URL is https unless the host names a
        // scheme, and compression is off.
        Configuration = new AnaplanConnectionConfiguration { Address = host, BasePath = endpoint };
    }

    /// <summary>
    /// A connection to another data center, with the settings and credentials of the given one.
    /// </summary>
    public AnaplanConnection(AnaplanConnection connection, string dataCenter)
        : this(connection._authEndpoint, dataCenter, connection.Configuration.BasePath, connection._logger, connection._harLoggingFactory)
    {
        // Only the user name and password are copied, not the token, so the new connection logs in
        // on its own first use.
        SetCredentials(connection._userName, connection._password);
    }

    public void SetCredentials(string userName, string password)
    {
        _userName = userName;
        _password = password;
        // Dropping the token makes the next command log in with these values, and dropping the
        // client makes it build a new one.
        Reset(true);
    }

    /// <summary>
    /// Also drops the token, so any later command logs in again with the cleared values.
    /// </summary>
    public void ClearCredentials() => SetCredentials(null, null);

    /// <summary>
    /// Login returns at once while a token is held, so Refresh only logs in when no token is
    /// cached.
    /// </summary>
    public void Refresh() => Login();

    public void Reset(bool resetAuthentication = false)
    {
        lock (_lock)
        {
            _client?.Dispose();
            _client = null;
            if (resetAuthentication)
            {
                _token = null;
                _customerToken = null;
            }
        }
        // Raised after the lock is released, so handlers can call back into this connection
        // without waiting on _lock.
        ConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs { ConnectionStatus = StatusChange.Reset });
    }

    /// <summary>
    /// The customer's id, from the login.
    /// </summary>
    public string GetCustomerToken()
    {
        // Logs in first if no token is held, so this can throw RESTException.
        Login();
        return _customerToken;
    }

    public Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand) => ExecuteGetCommandAsync(restCommand, CancellationToken.None);
    public Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand, CancellationToken cancellationToken) => Send(HttpMethod.Get, restCommand, null, cancellationToken);
    public Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand) => ExecuteDeleteCommandAsync(restCommand, CancellationToken.None);
    public Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand, CancellationToken cancellationToken) => Send(HttpMethod.Delete, restCommand, null, cancellationToken);
    public Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent) => ExecutePostCommandAsync(restCommand, requestContent, CancellationToken.None);
    public Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken) => Send(HttpMethod.Post, restCommand, requestContent, cancellationToken);
    public Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent) => ExecutePatchCommandAsync(restCommand, requestContent, CancellationToken.None);
    public Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken) => Send(HttpMethod.Patch, restCommand, requestContent, cancellationToken);

    private async Task<HttpResponseMessage> Send(HttpMethod method, string restCommand, HttpContent content, CancellationToken cancellationToken)
    {
        Login();
        var request = new HttpRequestMessage(method, Url.TrimEnd('/') + restCommand) { Content = content };
        // The token goes on each request rather than on the shared client, so a token replaced by
        // a later login is picked up by the next command.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return await GetClient().SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Logs in unless a token is held; a refused login throws.
    /// </summary>
    private void Login()
    {
        // Holding the lock through the network call means concurrent first commands wait here; one
        // sends the login, and the others then find the token and return.
        lock (_lock)
        {
            if (_token != null) return;

            var request = new HttpRequestMessage(HttpMethod.Post, _authEndpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_userName}:{_password}")));
            // Blocks on the async send, because Login is synchronous and also serves
            // GetCustomerToken and Refresh.
            var response = GetClient().SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                // _token stays null, so the next command tries the login again.
                throw new RESTException($"Anaplan login for '{_userName}' failed: {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            var body = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // A null JSON value casts to a null string, so a body without "token" leaves the
            // connection not logged in, and the next command posts the login again.
            _token = (string)body["token"];
            _customerToken = (string)body["customerId"];
            _logger?.LogInformation($"Logged in to Anaplan at {Url} as {_userName}.");
        }
        // Only reached after a new login; the early return above skips it when a token is already
        // held.
        ConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs { ConnectionStatus = StatusChange.Connected });
    }

    private HttpClient GetClient()
    {
        lock (_lock)
        {
            if (_client == null)
            {
                var handler = new HttpClientHandler { AutomaticDecompression = Configuration.UseCompression ? DecompressionMethods.All : DecompressionMethods.None };
                // When the HAR logging factory is present, its delegating handler wraps the plain
                // handler; otherwise the plain handler is used directly.
                _client = new HttpClient((HttpMessageHandler)_harLoggingFactory?.GetDelegatingHandler(handler) ?? handler);
            }
            return _client;
        }
    }

    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
    }
}

/// <summary>
/// Settings of one connection; the server address is the host, https unless it names its scheme,
/// followed by the base path.
/// </summary>
public class AnaplanConnectionConfiguration : IConnectionConfiguration
{
    public bool AcceptAllCertificates { get; set; }
    public bool UseCompression { get; set; }
    public bool UseSsl { get; set; } = true;
    public bool UseIpV6 { get; set; }
    public string Address { get; set; }
    public string BasePath { get; set; }
    public string ContentType { get; set; } = "application/json";
    public bool KeepAlive { get; set; }
    public uint PortNumber { get; set; }
    public uint RequestTimeout { get; set; }
    public uint ConcurrentRequestLimit { get; set; }
    public bool UseCookies { get; set; }
    public event EventHandler ConfigurationChanged;

    public string GetServerUrl()
    {
        // An address that already has a scheme is kept as it is and UseSsl is ignored; otherwise
        // the scheme comes from UseSsl.
        var address = Address.Contains("://") ? Address : (UseSsl ? "https://" : "http://") + Address;
        return address.TrimEnd('/') + (string.IsNullOrEmpty(BasePath) ? "" : "/" + BasePath.Trim('/'));
    }
}
