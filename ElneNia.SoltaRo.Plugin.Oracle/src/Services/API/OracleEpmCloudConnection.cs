/*
 * Sends REST commands to an Oracle EPM Cloud host over one HttpClient and one HttpClientHandler,
 * both built on first use. The client gets its base address, Accept types, timeout and Basic
 * credentials from the configuration and the stored credentials. Changes to the configuration
 * raise an event whose impact decides what is torn down: client and handler with credentials
 * cleared, or just the client. Availability is tested by a blocking GET of the base address under
 * a lock shared by every instance. Disposal unsubscribes from the configuration and tears
 * everything down.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Utils;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API;

/// <summary>
/// Owns one lazily created HttpClient and handler pair, sharing a static lock across all instances;
/// configuration changes can tear them down.
/// </summary>
public class OracleEpmCloudConnection : IConnection
{
    /// <summary>
    /// Being static, the lock serializes availability checks, credential changes and teardown
    /// across every connection in the process, not just this one.
    /// </summary>
    private static readonly object Lock = new();
    private readonly ILogger _logger;
    private readonly ICWHarLoggingFactory _harLoggingFactory;
    /// <summary>
    /// Kept so that each newly created client gets the same Authorization header. It is null until
    /// SetCredentials runs or until it is copied from another connection.
    /// </summary>
    private IConnectionCredentials _credentials;
    private readonly string _authEndpoint;
    /// <summary>
    /// Once true, handler and client creation throw, and configuration changes are ignored.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Created with auto-redirect off and reused by every client until a reset, so cookies persist
    /// across client rebuilds.
    /// </summary>
    private HttpClientHandler _handler;
    private HttpClient _client;

    public OracleEpmCloudConnection(string host, string endpoint, ILogger logger, ICWHarLoggingFactory cwHarLoggingFactory)
    {
        _logger = logger;
        _harLoggingFactory = cwHarLoggingFactory;
        // Setting these before subscribing means the initializer's changes raise no rebuild.
        Configuration = new OracleConnectionConfiguration
        {
            Address =host,
            BasePath = endpoint,
            ContentType = "application/json",
            UseCookies = true,
            UseCompression = true,
            UseSsl = true,
        };
        Configuration.ConfigurationChanged += OnConnectionConfigurationChanged;
    }

    /// <summary>
    /// Copies only the base path, content type and the cookie, compression and SSL flags from the
    /// existing connection; its other configuration settings are not copied. The logger comes from
    /// the existing connection.
    /// </summary>
    public OracleEpmCloudConnection(OracleEpmCloudConnection existingConnection, string host, ILogger logger, ICWHarLoggingFactory cwHarLoggingFactory)
    {
        _harLoggingFactory = cwHarLoggingFactory;
        _logger = existingConnection._logger;
        _authEndpoint = existingConnection._authEndpoint;
        Configuration = new OracleConnectionConfiguration
        {
            Address= host,
            BasePath = existingConnection.Configuration.BasePath,
            ContentType = existingConnection.Configuration.ContentType,
            UseCookies = existingConnection.Configuration.UseCookies,
            UseCompression = existingConnection.Configuration.UseCompression,
            UseSsl = existingConnection.Configuration.UseSsl
        };
        Configuration.ConfigurationChanged += OnConnectionConfigurationChanged;
        // Only the credentials object is copied; the Authorization header is built from it when
        // this connection's client is created.
        _credentials = existingConnection._credentials;
    }

    public IConnectionConfiguration Configuration { get; }

    /// <summary>
    /// Sends a live GET on every read, creating the client if none exists yet.
    /// </summary>
    public bool Available
    {
        get
        {
            lock (Lock)
            {
                var response = CheckOracleCloudServer();
                // A 302 counts as available because the handler is created with redirects off, so
                // a redirect to sign-in reaches here unfollowed.
                return response?.IsSuccessStatusCode == true || response?.StatusCode == HttpStatusCode.Found;
            }
        }
    }

    /// <summary>
    /// Monitor locks are re-entrant, so taking the lock again inside Available does not deadlock.
    /// </summary>
    public bool Connected
    {
        get
        {
            lock (Lock)
            {
                return Available;
            }
        }
    }

    public string Url => Configuration.GetServerUrl();

    /// <summary>
    /// Does nothing; the connection state is refreshed only by reading Available or by Reset.
    /// </summary>
    public void Refresh()
    {
    }

    /// <summary>
    /// Credentials are cleared before the handler is destroyed, and listeners hear of the reset
    /// only after both steps are done.
    /// </summary>
    public void Reset(bool resetAuthentication = false)
    {
        if (resetAuthentication) ClearCredentials();
        DestroyServerHttpHandler();
        OnConnectionStatusChanged(ConnectionStatusChange.Reset);
    }

    public void ClearCredentials()
    {
        lock (Lock)
        {
            _credentials = null;
        }
    }

    /// <summary>
    /// Gets or creates the client before setting the header, so the header lands on the client in
    /// use now; a later rebuild sets it again from _credentials.
    /// </summary>
    public void SetCredentials(string userName, string password)
    {
        lock (Lock)
        {
            _credentials = new OracleCredentials (userName, password);
            // The header is set on the current client; a recreated client gets it again from the
            // stored credentials.
            var client = GetHttpClient();

            // Basic auth token: "user:pass" encoded as ASCII and then base64, so non-ASCII
            // characters become '?'.
            var tokenBytes = $"{_credentials.UserName}:{_credentials.Password?.ConvertToUnsecureString()}";
            var base64Token = Convert.ToBase64String(Encoding.ASCII.GetBytes(tokenBytes));


            // Replaces any earlier Authorization header on this client.
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", base64Token);

        }
    }

    public event EventHandler ConnectionStateChanged;

    protected virtual void OnConnectionStatusChanged(ConnectionStatusChange change)
    {
        // Listeners must cast the EventArgs to ConnectionStatusChangedEventArgs to read which
        // change took place.
        ConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs { ConnectionStatus = change });
    }

    /// <summary>
    /// The command is resolved against the client's BaseAddress. The client is created on first
    /// use, so the first command after a reset builds a new handler and client.
    /// </summary>
    public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand)
    {
        return await GetHttpClient().GetAsync(restCommand).ConfigureAwait(false);
    }
    public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand, CancellationToken cancellationToken)
    {
        return await GetHttpClient().GetAsync(restCommand, cancellationToken).ConfigureAwait(false);
    }
    public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand)
    {
        return await GetHttpClient().DeleteAsync(restCommand).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand, CancellationToken cancellationToken)
    {
        return await GetHttpClient().DeleteAsync(restCommand, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent)
    {
        return await GetHttpClient().PostAsync(restCommand, requestContent).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken)
    {
        return await GetHttpClient().PostAsync(restCommand, requestContent, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent)
    {
        // PATCH is built from its method name and sent with SendAsync; HttpClient has no
        // PatchAsync overload used here.
        return await GetHttpClient().SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken)
    {
        return await GetHttpClient().SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>
    /// The flag is set under the lock, so a second Dispose does not unsubscribe again.
    /// </summary>
    public void Dispose()
    {
        lock (Lock)
        {
            if (!_disposed)
            {
                Configuration.ConfigurationChanged -= OnConnectionConfigurationChanged;
            }

            _disposed = true;
        }

        // Runs even on repeat calls; after the handlers are disposed, any further use of the
        // client throws ObjectDisposedException.
        Reset(true);
    }

    /// <summary>
    /// Ignored after disposal, so a late change cannot rebuild anything.
    /// </summary>
    private void OnConnectionConfigurationChanged(object sender, EventArgs e)
    {
        if (_disposed) return;

        if (e is ConnectionConfigurationChangedEventArgs configChanged)
        {
            // Only acts when a client or handler already exists; before first use, the next
            // GetHttpClient picks up the new settings anyway.
            if ((configChanged.ChangeImpact == ConfigurationChangedImpact.RecreateConnection ||
                 configChanged.ChangeImpact == ConfigurationChangedImpact.RecreateHandlers)
                && (_client != null || _handler != null))
            {
                // Reset(true) clears credentials as well, so after an address, base path or cookie
                // change SetCredentials must be called again.
                Reset(true);
            }

            // The handler and credentials are kept, so the rebuilt client reuses the cookies and
            // sets the same Authorization header.
            if (configChanged.ChangeImpact == ConfigurationChangedImpact.RecreateClient && _client != null)
            {
                DestroyServerHttpClient();
            }
        }
    }

    private HttpClientHandler GetServerHttpHandler()
    {
        // The disposed check comes before the lock, so it costs nothing on a disposed connection.
        if (_disposed) throw new ObjectDisposedException("The connection has been disposed and can no longer be used. Please create a new connection and try again.");
        lock (Lock)
        {
            // Always built with auto-redirect off, whatever the CreateHttpHandler default is.
            return _handler ?? (_handler = CreateHttpHandler(false));
        }
    }

    private HttpClientHandler CreateHttpHandler(bool allowRedirects = true)
    {
        // Cookies are kept by this handler only when UseCookies is set in the configuration.
        var handler = new HttpClientHandler { UseCookies = Configuration.UseCookies };
        if (Configuration.AcceptAllCertificates)
        {
            // When AcceptAllCertificates is set, the callback returns true for every certificate,
            // so certificate errors do not stop the request.
            handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => true;
        }

        if (Configuration.UseCompression && handler.SupportsAutomaticDecompression)
        {
            // Automatic decompression is set only if the handler supports it, whatever
            // UseCompression says.
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        handler.AllowAutoRedirect = allowRedirects;

        return handler;
    }



    private HttpClient CreateHttpClient(string url, HttpClientHandler handler)
    {
        if (_disposed) throw new ObjectDisposedException("This connection has been disposed and can no longer be used. Please create a new instance and try again.");
        lock (Lock)
        {
            // The name is set on the shared logging factory before the delegating handler is
            // taken, so that handler's HAR log carries this name.
            _harLoggingFactory.LoggerName = "OracleEPMCloud";

            // disposeHandler false means the handler outlives the client, so a RecreateClient
            // change keeps its cookies.
            var client = new HttpClient(_harLoggingFactory.GetDelegatingHandler(handler), false)
            {
                Timeout = Configuration.RequestTimeout == 0
                    ? Timeout.InfiniteTimeSpan
                    : TimeSpan.FromSeconds(Configuration.RequestTimeout),
                BaseAddress = new Uri(url, UriKind.Absolute)
            };

            // DefaultConnectionLimit is a process-wide static, so a nonzero limit here affects
            // every connection in the process. Zero leaves it unchanged. A RequestTimeout of 0
            // means no timeout, and 30 means 30 seconds.
            if (Configuration.ConcurrentRequestLimit != 0)
                ServicePointManager.DefaultConnectionLimit = (int)Configuration.ConcurrentRequestLimit;

            client.DefaultRequestHeaders.Accept.Clear();
            // ContentType may list several types, separated by commas; each one becomes its own
            // Accept entry.
            foreach (var requestType in !string.IsNullOrWhiteSpace(Configuration.ContentType)
                         ? Configuration.ContentType.Split(',').Select((v) => v.Trim()).ToList()
                         : new List<string>())
                client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(requestType));

            if (Configuration.KeepAlive)
                client.DefaultRequestHeaders.Connection.Add("keep-alive");

            // This uses the same ASCII then base64 encoding as SetCredentials, so a rebuilt client
            // sends the same header.
            if (_credentials != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_credentials.UserName}:{_credentials.Password?.ConvertToUnsecureString()}")));

            return client;
        }
    }

    private HttpClient GetHttpClient()
    {
        // Not locked, so two threads can both create a client and one is then lost.
        return _client ?? ( _client = CreateHttpClient(Url, GetServerHttpHandler()));
    }

    /// <summary>
    /// The client is disposed before the handler it wraps, and both fields are nulled so the next
    /// command builds fresh ones.
    /// </summary>
    private void DestroyServerHttpHandler()
    {
        lock (Lock)
        {
            _client?.Dispose(); _client = null;
            _handler?.Dispose(); _handler = null;
        }
    }

    /// <summary>
    /// Only the client goes; the handler and its cookies remain for the next client.
    /// </summary>
    private void DestroyServerHttpClient()
    {
        lock (Lock)
        {
            _client?.Dispose(); _client = null;
        }
    }

    /// <summary>
    /// The client is requested first, so a disposed connection throws ObjectDisposedException here
    /// instead of returning null.
    /// </summary>
    private HttpResponseMessage CheckOracleCloudServer()
    {
        if (GetHttpClient() == null)
            return null;

        // Blocks synchronously on the async GET of the base address while the caller holds the
        // lock.
        try
        {
            // Only HttpRequestException is turned into null. A timeout raises
            // TaskCanceledException, which reaches whoever read Available.
            return ExecuteGetCommandAsync("/").ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }


}
