/*
 * Gives the plugin one HTTP channel to an Oracle EPM Cloud server, sending every request through a
 * single HttpClient that is built on first use from Configuration and the stored credentials. The
 * client wraps a shared HttpClientHandler, which has automatic redirects off, through a delegating
 * handler from the HAR logging factory. It carries a Basic Authorization header built from the
 * user name and password. Configuration change events and Reset throw the client and handler away,
 * so the next request rebuilds them from current settings. Available and Connected probe two fixed
 * paths with blocking GETs, and after Dispose any later client or handler creation throws.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Commands.System.UserCommands;
using ElneNia.SoltaRo.Plugin.Common.Application.StoredFileServices;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model;
using ElneNia.SoltaRo.Web;
using ElneNia.SoltaRo.Web.Common.Json;
using ElneNia.SoltaRo.Web.Common.Json.Converters;
using ElneNia.HttpRecorder;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API
{
    public class OracleEpmCloudGen2Connection : IConnection
    {

        private readonly ICWHarLoggingFactory _harLoggingFactory;

        private readonly ILogger _logger;

        /// <summary>
        /// Null until SetCredentials runs, unless copied from another connection. GetHttpClient
        /// reads it to build the Authorization header, and ClearCredentials and Reset(true) clear
        /// it.
        /// </summary>
        private IConnectionCredentials _credentials;

        /// <summary>
        /// Set by Dispose and never cleared. While it is true, GetServerHttpHandler and
        /// CreateHttpClient throw ObjectDisposedException and configuration events are ignored.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Created lazily by GetServerHttpHandler and kept when only the client is rebuilt, so its
        /// cookies survive an Authentication-only configuration change; only
        /// DestroyServerHttpHandler disposes it.
        /// </summary>
        private HttpClientHandler _handler;

        /// <summary>
        /// Built lazily by GetHttpClient. The Basic header lives on its DefaultRequestHeaders, so
        /// dropping the client is how a fresh header gets applied.
        /// </summary>
        private HttpClient _client;


        private readonly string _authEndpoint;

        public OracleEpmCloudGen2Connection(
            string host,
            string endpoint,
            ILogger logger,
            ICWHarLoggingFactory harLoggingFactory)
        {
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;

            // Defaults for a JSON endpoint: CreateHttpClient turns ContentType into the Accept
            // header, and cookies, compression and SSL are on. No client or handler exists until
            // the first request.
            Configuration = new OracleConnectionConfiguration()
            {
                Address = host,
                BasePath = endpoint,
                ContentType = "application/json",
                UseCookies = true,
                UseCompression = true,
                UseSsl = true
            };

            // Removed again in Dispose, so settings changed after construction tear down the
            // cached client or handler.
            Configuration.ConfigurationChanged += OnConnectionConfigurationChanged;

        }

        public OracleEpmCloudGen2Connection(OracleEpmCloudGen2Connection existingConnection, string host,
            ILogger logger,
            ICWHarLoggingFactory harLoggingFactory)
        {
            _harLoggingFactory = harLoggingFactory;
            // Logger and auth endpoint are taken from existingConnection; only the host and the
            // HAR factory come from the arguments.
            _logger = existingConnection._logger;
            _authEndpoint = existingConnection._authEndpoint;

            // Copies the existing settings except Address, so the copy reaches another host with
            // the same base path, content type and transport switches; settings not listed here
            // are not copied.
            Configuration = new OracleConnectionConfiguration()
            {
                Address = host,
                BasePath = existingConnection.Configuration.BasePath,
                ContentType = existingConnection.Configuration.ContentType,
                UseCookies = existingConnection.Configuration.UseCookies,
                UseCompression = existingConnection.Configuration.UseCompression,
                UseSsl = existingConnection.Configuration.UseSsl
            };

            Configuration.ConfigurationChanged += OnConnectionConfigurationChanged;

            // The basic header lives on the HttpClient; it is built from these credentials when
            // this connection's client is created.
            _credentials = existingConnection._credentials;

        }


        public IConnectionConfiguration Configuration { get; }


        /// <inheritdoc />
        public bool Available
        {
            get
            {
                // Lock is static, so this probe waits on every other instance of the class. The
                // nested locks taken while building the client do not deadlock because Monitor
                // locks are re-entrant on the same thread.
                lock (Lock)
                {
                    var response = CheckOracleCloudServer();
                    // The handler does not follow redirects, so a 302 from the root counts as
                    // reachable along with any 2xx. A null from a failed request gives false.
                    return response?.IsSuccessStatusCode == true || response?.StatusCode == HttpStatusCode.Found;
                }
            }
        }

        /// <inheritdoc />
        public bool Connected
        {
            get
            {
                lock (Lock)
                {
                    // Needs a 2xx from the REST root, which carries the Basic header when
                    // credentials are set; any other status, a redirect included, reads as not
                    // connected.
                    return CheckOracleCloudServerVersions()?.IsSuccessStatusCode == true;
                }
            }
        }

        /// <summary>
        ///     Gets the URL to the connected server.
        /// </summary>
        /// <value>
        ///     The URL to the connected server.
        /// </value>
        public string Url
        {
            get
            {
                return Configuration.GetServerUrl();
            }
        }

        public void Refresh()
        {
        }

        /// <inheritdoc />
        public void Reset(bool resetAuthentication = false)
        {
            // With resetAuthentication true the credentials go too, so the rebuilt client sends no
            // Authorization header until SetCredentials runs again.
            if (resetAuthentication)
                ClearCredentials();

            // Disposes client and handler, dropping cookies and the header, and only then tells
            // listeners.
            DestroyServerHttpHandler();
            OnConnectionStatusChanged(ConnectionStatusChange.Reset);
        }

        /// <inheritdoc />
        public void ClearCredentials()
        {
            lock (Lock)
            {
                _credentials = null;
            }
        }

        /// <inheritdoc />
        public void SetCredentials(string userName, string password)
        {
            lock (Lock)
            {
                _credentials = new OracleCredentials(userName, password);

                // Getting the client creates it when needed, and creation already applies a header
                // from the credentials stored just above. The lines below set the header
                // explicitly so that an already existing client gets it as well.
                var client = GetHttpClient();

                // Example: user "a" and password "b" give "a:b", which Base64-encodes to "YTpi". A
                // null password gives "a:", because the null-conditional yields null and string
                // concatenation treats null as empty.
                string authorizationValue = _credentials.UserName + ":" + _credentials.Password?.ConvertToUnsecureString();
                string authorizationBase64 = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(authorizationValue));

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authorizationBase64);

            }
        }

        /// <inheritdoc />
        public event EventHandler ConnectionStateChanged;

        /// <summary>
        /// Raises the <see cref="ConnectionStateChanged"/> event.
        /// </summary>
        /// <param name="change">
        /// The kind of status change.
        /// </param>
        protected virtual void OnConnectionStatusChanged(ConnectionStatusChange change)
        {
            ConnectionStateChanged?.Invoke(this, new ConnectionStatusChangedEventArgs() { ConnectionStatus = change });
        }

        #region Get, Put, Post, Patch, Delete Commands

        /// <summary>
        /// Every verb resolves restCommand against the client's BaseAddress, the server URL from
        /// Configuration, and returns the raw response without checking its status. Transport
        /// failures surface as exceptions from HttpClient.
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
            // PATCH is sent as a hand-built HttpRequestMessage through SendAsync, with
            // requestContent as its body.
            return await GetHttpClient().SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken)
        {
            return await GetHttpClient().SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }, cancellationToken).ConfigureAwait(false);
        }

        #endregion

        /// <inheritdoc />
        public void Dispose()
        {
            // The unsubscribe happens only on the first call, but Reset(true) runs on every call,
            // so each Dispose raises ConnectionStateChanged again.
            lock (Lock)
            {
                if (!_disposed)
                {
                    Configuration.ConfigurationChanged -= OnConnectionConfigurationChanged;
                }

                _disposed = true;
            }

            Reset(true);
        }

        private void OnConnectionConfigurationChanged(object sender, EventArgs e)
        {
            if (!_disposed)
            {
                var args = e as ConnectionConfigurationChangedEventArgs;

                if (args != null)
                {
                    // A connection-level change drops both objects and the credentials through
                    // Reset(true). When neither has been built yet, there is nothing to tear down
                    // and nothing is raised.
                    if (args.ChangeImpact == ConfigurationChangedImpact.AuthenticationAndConnection || args.ChangeImpact == ConfigurationChangedImpact.Connection)
                    {
                        if (_client != null || _handler != null)
                            Reset(true);
                    }
                    else if (args.ChangeImpact == ConfigurationChangedImpact.Authentication)
                    {
                        // An authentication-only change keeps the handler and its cookies and
                        // drops only the client, so GetHttpClient rebuilds the Basic header from
                        // the current credentials on next use. Any other impact value is ignored.
                        if (_client != null)
                            DestroyServerHttpClient();
                    }
                }
            }
        }

        private HttpClientHandler GetServerHttpHandler()
        {
            if (_disposed)
                throw new ObjectDisposedException("The connection has been disposed and can no longer be used. Please create a new connection and try again.");

            lock (Lock)
            {
                // Built with redirects off, so every client on this handler sees 3xx responses
                // itself instead of following them.
                return _handler ?? (_handler = CreateHttpHandler(false));
            }
        }

        /// <summary>
        /// Creates the HttpClientHandler used by the application to control how HttpClient behaves.
        /// </summary>
        /// <param name="allowRedirects">[Optional] if set to <c>true</c> automatically follow redirects. The default is true.</param>
        /// <returns></returns>
        private HttpClientHandler CreateHttpHandler(bool allowRedirects = true)
        {
            var handler = new HttpClientHandler()
            {
                UseCookies = Configuration.UseCookies
            };

            // With AcceptAllCertificates set, the callback returns true for every certificate
            // whatever the chain errors are.
            if (Configuration.AcceptAllCertificates)
            {
                handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => { return true; };
            }

            // Decompression is requested only when the handler supports it; otherwise responses
            // arrive as sent.
            if (Configuration.UseCompression && handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            handler.AllowAutoRedirect = allowRedirects;

            return handler;
        }

        /// <summary>
        /// Creates the HttpClient used to communicate with the remote server.
        /// </summary>
        /// <param name="url">The URL to the host of the remote server.</param>
        /// <param name="handler">The HttpClientHandler used by the HttpClient.</param>
        /// <returns></returns>
        private HttpClient CreateHttpClient(string url, HttpClientHandler handler)
        {
            if (_disposed)
                throw new ObjectDisposedException("This connection has been disposed and can no longer be used. Please create a new instance and try again.");

            lock (Lock)
            {
                // LoggerName is set on the shared factory before the delegating handler is
                // requested, so this client's HAR log carries this name. The lock keeps two builds
                // from interleaving that set-then-get.
                _harLoggingFactory.LoggerName = "OracleEPMCloud";

                // With disposeHandler false, disposing the client leaves the shared handler alive,
                // which is why DestroyServerHttpHandler disposes the handler separately.
                // RequestTimeout is in seconds, so 30 gives 30 s, and 0 means no timeout.
                var httpClient = new HttpClient(_harLoggingFactory.GetDelegatingHandler(handler), false)
                {
                    Timeout = (Configuration.RequestTimeout == 0) ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(Configuration.RequestTimeout),
                    BaseAddress = new Uri(url)
                };


                // ServicePointManager.DefaultConnectionLimit is process-wide, so a nonzero limit
                // here affects every HTTP connection in the process, not just this client.
                if (Configuration.ConcurrentRequestLimit != 0)
                    ServicePointManager.DefaultConnectionLimit = (int)Configuration.ConcurrentRequestLimit;

                httpClient.DefaultRequestHeaders.Accept.Clear();
                // ContentType is a comma list: "application/json, text/xml" yields two Accept
                // entries after trimming, and a null or blank value yields none.
                foreach (string contentType  in string.IsNullOrWhiteSpace(Configuration.ContentType) ? new List<string>() : Configuration.ContentType.Split(',').Select(v => v.Trim()).ToList())
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                }


                if (Configuration.KeepAlive)
                {
                    httpClient.DefaultRequestHeaders.Connection.Add("keep-alive");
                }

                // Every request identifies itself as SoltaRo/5.0.
                httpClient.DefaultRequestHeaders.UserAgent.Add(
                    new ProductInfoHeaderValue("SoltaRo", "5.0"));

                return httpClient;
            }
        }

        private HttpClient GetHttpClient()
        {
            if (_client == null)
            {
                var client = CreateHttpClient(Url, GetServerHttpHandler());
                // _credentials is read once into a local, so the null check and the header build
                // use the same value.
                var credentials = _credentials;
                if (credentials != null)
                {
                    // Same encoding as SetCredentials, for example "a:b" becomes "YTpi".
                    string authorizationValue = credentials.UserName + ":" + credentials.Password?.ConvertToUnsecureString();
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(authorizationValue)));
                }
                _client = client;
            }

            return _client;
        }


        private void DestroyServerHttpHandler()
        {
            lock (Lock)
            {
                // The client is disposed before the handler it wraps. Both fields are nulled so
                // the next request rebuilds them lazily.
                _client?.Dispose();
                _client = null;
                _handler?.Dispose();
                _handler = null;
            }
        }

        /// <summary>
        /// Keeps the handler, so its cookies and pooled connections survive; used for
        /// Authentication-only changes.
        /// </summary>
        private void DestroyServerHttpClient()
        {
            lock (Lock)
            {
                _client?.Dispose();
                _client = null;
            }
        }

        private HttpResponseMessage CheckOracleCloudServer()
        {
            var client = GetHttpClient();
            if (client == null)
                return null;

            try
            {
                // Blocks on the async GET while callers hold Lock. A timeout surfaces as
                // TaskCanceledException, which the OperationCanceledException catch covers, and a
                // network failure as HttpRequestException; both give null. ObjectDisposedException
                // from a disposed connection still propagates.
                var task = this.ExecuteGetCommandAsync("/");

                return task.ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }


        }

        private HttpResponseMessage CheckOracleCloudServerVersions()
        {
            var client = GetHttpClient();
            if (client == null)
                return null;

            try
            {
                // Same pattern as CheckOracleCloudServer, but against the Planning REST root.
                var task = this.ExecuteGetCommandAsync("/HyperionPlanning/rest/");

                return task.ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }

        }


        /// <summary>
        /// Static, so every instance of this class shares this one lock.
        /// </summary>
        private static readonly object Lock = new object();

    }
}
