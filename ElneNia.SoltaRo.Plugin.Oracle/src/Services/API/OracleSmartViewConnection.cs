/*
 * Connects to the Smart View endpoint of an Oracle Planning server, where users sign in through a
 * web form rather than a Basic header. Requests go through one lazily built HttpClient over a
 * shared HttpClientHandler with redirects off, and that handler's CookieContainer is where the
 * session cookie lands. Connected runs GetAuthToken, which follows the server's 302 to the login
 * host, reads hidden fields from the login page, posts the credentials, checks the redirect back,
 * and caches the OAMAuthnCookie text. Reset, ClearCredentials and DestroyServerHttpHandler clear
 * that cached token, and configuration events tear down the client or handler.
 */
using Microsoft.Extensions.Logging;
using HtmlAgilityPack;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Commands.System.UserCommands;
using ElneNia.SoltaRo.Plugin.Common.Application.StoredFileServices;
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
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API
{
    public class OracleSmartViewConnection : IConnection
    {
        private readonly ILogger _logger;

        private readonly ICWHarLoggingFactory _harLoggingFactory;

        /// <summary>
        /// Only stored; no header is built from it, and GetAuthToken copies these values into the
        /// login form.
        /// </summary>
        private IConnectionCredentials _credentials;

        private readonly string _authEndpoint;

        /// <summary>
        /// The "name=value" text of the OAMAuthnCookie after a successful sign-in. Null means not
        /// signed in, and GetAuthToken reruns the whole login when it is null and credentials
        /// exist.
        /// </summary>
        private string _authToken;
        /// <summary>
        /// Static, so every instance shares one lock, and a Connected call running a full sign-in
        /// holds up the other instances' guarded calls meanwhile.
        /// </summary>
        private static readonly object Lock = new object();
        private bool _disposed;

        /// <summary>
        /// Shared by the core client and the login client, so cookies set during sign-in on either
        /// host land in the one CookieContainer that GetAuthToken reads.
        /// </summary>
        private HttpClientHandler _handler;

        private HttpClient _client;

        public OracleSmartViewConnection(
            string host,
            string endpoint,
            ILogger logger,
            ICWHarLoggingFactory harLoggingFactory)
        {
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;

            // XML here, so the Accept header becomes application/xml.
            Configuration = new OracleConnectionConfiguration()
            {
                Address = host,
                BasePath = endpoint,
                ContentType = "application/xml",
                UseCookies = true,
                UseCompression = true,
                UseSsl = true
            };

            Configuration.ConfigurationChanged += OnConnectionConfigurationChanged;
        }

        public OracleSmartViewConnection(OracleSmartViewConnection existingConnection, string host,
            ILogger logger,
            ICWHarLoggingFactory harLoggingFactory)
        {
            _logger = existingConnection._logger;
            _authEndpoint = existingConnection._authEndpoint;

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

            // Credentials are shared but the token is not copied, so this instance signs in again
            // on its first Connected check.
            _credentials = existingConnection._credentials;
            // Overrides the logger copied from existingConnection above, so the logger passed in
            // is the one kept.
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;
        }

        public IConnectionConfiguration Configuration { get; }


        public bool Available
        {
            get
            {
                // Monitor locks are re-entrant, so the nested locks taken while creating the
                // client do not deadlock.
                lock (Lock)
                {
                    try
                    {
                        var response = CheckSmartViewServer();
                        // Redirects are not followed, so a 302, such as the one GetAuthToken
                        // follows to the login page, counts as up, as does a 200. Timeouts surface
                        // as TaskCanceledException and network failures as HttpRequestException,
                        // and both become false.
                        return response?.StatusCode == HttpStatusCode.Found || response?.StatusCode == HttpStatusCode.OK;
                    }
                    catch (HttpRequestException)
                    {
                        return false;
                    }
                    catch (TaskCanceledException)
                    {
                        return false;
                    }
                }
            }
        }

        public bool Connected
        {
            get
            {
                lock (Lock)
                {
                    // Any non-null token counts as connected. The first call without a cached
                    // token runs the full blocking sign-in, and exceptions raised during it are
                    // not caught here.
                    return GetAuthToken() != null;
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
        public void Reset(bool resetAuthentication = false)
        {
            // Clearing credentials drops the token, and DestroyServerHttpHandler drops it anyway,
            // so every Reset forces a new sign-in.
            if (resetAuthentication)
                ClearCredentials();

            DestroyServerHttpHandler();

            OnConnectionStatusChanged(ConnectionStatusChange.Reset);
        }

        public void ClearCredentials()
        {
            lock (Lock)
            {
                _credentials = null;
                // The token is cleared together with the credentials it came from.
                _authToken = null;
            }
        }

        public void SetCredentials(string userName, string password)
        {
            lock (Lock)
            {
                // The cached token is left alone, so a token from earlier credentials keeps
                // Connected true until a Reset or ClearCredentials.
                _credentials = new OracleCredentials(userName, password);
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
        /// Every verb goes through the core client at the server URL and returns the response
        /// unchecked. No token is attached explicitly; the session cookie reaches the server only
        /// through the handler's CookieContainer.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand)
        {
            return await GetCoreHttpClient().GetAsync(restCommand).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand, CancellationToken cancellationToken)
        {
            return await GetCoreHttpClient().GetAsync(restCommand, cancellationToken).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand)
        {
            return await GetCoreHttpClient().DeleteAsync(restCommand).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand, CancellationToken cancellationToken)
        {
            return await GetCoreHttpClient().DeleteAsync(restCommand, cancellationToken).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent)
        {
            return await GetCoreHttpClient().PostAsync(restCommand, requestContent).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken)
        {
            return await GetCoreHttpClient().PostAsync(restCommand, requestContent, cancellationToken).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent)
        {
            return await GetCoreHttpClient().SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }).ConfigureAwait(false);
        }

        public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent, CancellationToken cancellationToken)
        {
            return await GetCoreHttpClient().SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }, cancellationToken).ConfigureAwait(false);
        }

        #endregion

        /// <inheritdoc />
        public void Dispose()
        {
            // The unsubscribe happens only on the first call, but Reset(true) runs on every call
            // and raises ConnectionStateChanged each time.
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
                    // Reset(true) here also clears the token and discards the handler with its
                    // cookies.
                    if (args.ChangeImpact == ConfigurationChangedImpact.AuthenticationAndConnection || args.ChangeImpact == ConfigurationChangedImpact.Connection)
                    {
                        if (_client != null || _handler != null)
                            Reset(true);
                    }
                    else if (args.ChangeImpact == ConfigurationChangedImpact.Authentication)
                    {
                        // Only the client is dropped; the handler, its cookies and the cached
                        // token stay.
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
                // Redirects are off, so GetAuthToken sees each 302 itself and can read its
                // Location header.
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

            if (Configuration.AcceptAllCertificates)
            {
                // With AcceptAllCertificates set, every certificate is accepted whatever the chain
                // errors are.
                handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => { return true; };
            }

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
                // Setting LoggerName and then taking the delegating handler inside the lock tags
                // this client's HAR log; the login client built through here gets the same name.
                _harLoggingFactory.LoggerName = "OracleSmartViewAPI";

                // With disposeHandler false, disposing a client, such as the short-lived login
                // client, leaves the shared handler alive. RequestTimeout 0 means no timeout.
                var httpClient = new HttpClient(_harLoggingFactory.GetDelegatingHandler(handler), false)
                {
                    Timeout = (Configuration.RequestTimeout == 0) ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(Configuration.RequestTimeout),
                    BaseAddress = new Uri(url)
                };


                // ServicePointManager.DefaultConnectionLimit is process-wide, so a nonzero limit
                // affects every connection in the process.
                if (Configuration.ConcurrentRequestLimit != 0)
                    ServicePointManager.DefaultConnectionLimit = (int)Configuration.ConcurrentRequestLimit;

                httpClient.DefaultRequestHeaders.Accept.Clear();
                // ContentType is split on commas and trimmed into Accept entries; null or blank
                // yields none.
                foreach (string contentType  in string.IsNullOrWhiteSpace(Configuration.ContentType) ? new List<string>() : Configuration.ContentType.Split(',').Select(v => v.Trim()).ToList())
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                }


                if (Configuration.KeepAlive)
                {
                    httpClient.DefaultRequestHeaders.Connection.Add("keep-alive");
                }

                return httpClient;
            }
        }


        private HttpClient GetLoginHttpClient(string loginEndpoint)
        {

            // Only the host of the redirect target is used, with https forced. Any port in the
            // redirect is dropped, so the default https port applies, and GetAuthToken sends the
            // path separately.
            var loginUrl = "https://" + loginEndpoint;

            // Built on the same handler as the core client, so cookies from the login host and
            // from the server share one container.
            return CreateHttpClient(loginUrl, GetServerHttpHandler());
        }


        private HttpClient GetCoreHttpClient()
        {
            // Cached in _client, unlike the login client, and carries no Authorization header.
            if (_client == null)
            {
                var client = CreateHttpClient(Url, GetServerHttpHandler());
                _client = client;
            }

            return _client;
        }


        private void DestroyServerHttpHandler()
        {
            lock (Lock)
            {
                _client?.Dispose();
                _client = null;
                _handler?.Dispose();
                _handler = null;
                // The token goes with the handler because the cookies behind it lived in the
                // handler's CookieContainer.
                _authToken = null;
            }
        }

        private void DestroyServerHttpClient()
        {
            lock (Lock)
            {
                // Handler and token are kept, so the next request reuses the session cookies.
                _client?.Dispose();
                _client = null;
            }
        }

        private HttpResponseMessage CheckSmartViewServer()
        {
            var client = GetCoreHttpClient();
            if (client == null)
                return null;

            // There is no catch here: HttpRequestException and cancellation propagate. Available
            // catches them, while GetAuthToken lets them reach Connected's caller.
            var task = this.ExecuteGetCommandAsync("/HyperionPlanning/SmartView");

            return task.ConfigureAwait(false).GetAwaiter().GetResult();

        }


        /// <summary>
        /// Gets the authentication token, signing in through the web login form when none is cached.
        /// </summary>
        /// <returns>The authentication cookie, or null when sign-in fails.</returns>
        private string GetAuthToken() 
        {
            // Once set, the token is kept until Reset or ClearCredentials clears it, so later
            // checks return the cached value.
            if (_authToken == null && _credentials != null)
            {
                // A 302 sends the flow to the login page. A null response or any status other than
                // 302 or 200 ends sign-in with null.
                var smartViewResponse = CheckSmartViewServer();

                if (smartViewResponse == null || (smartViewResponse.StatusCode != HttpStatusCode.Found && smartViewResponse.StatusCode != HttpStatusCode.OK))
                    return null;

                if (smartViewResponse.StatusCode == HttpStatusCode.OK) // Not expected; covered in case the token is not cached.
                    throw new NotImplementedException("Might need to support where our token isn't cached for some reason?");
                else if (smartViewResponse.StatusCode == HttpStatusCode.Found)
                {

                    // Location is taken as the absolute login URL; its host picks the login
                    // client, and its path and query are requested on it.
                    var loginLocation = smartViewResponse.Headers.Location;

                    // Fetched now because the final hop back to the server must use the server's
                    // BaseAddress.
                    var client = GetCoreHttpClient();

                    using (var authClient = GetLoginHttpClient(loginLocation.Host))
                    {

                        // Blocking GET of the login page. Redirects are off, so the page has to
                        // come back directly for its hidden fields to be found.
                        var loginResponse = authClient.GetAsync(loginLocation.PathAndQuery).ConfigureAwait(false).GetAwaiter().GetResult();


                        var html = loginResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                        var htmlDoc = new HtmlDocument();
                        htmlDoc.LoadHtml(html);

                        // Each hidden field is echoed back in the form, and a missing field yields
                        // null.
                        var request_id = GetHiddenInputValueFromLoginPage(htmlDoc, "//input[@type=\"hidden\" and @name=\"request_id\"]/@value");

                        var error_code = GetHiddenInputValueFromLoginPage(htmlDoc, "//input[@type=\"hidden\" and @name=\"error_code\"]/@value");

                        var tenantDisplayName = GetHiddenInputValueFromLoginPage(htmlDoc, "//input[@type=\"hidden\" and @name=\"tenantDisplayName\"]/@value");

                        var tenantName = GetHiddenInputValueFromLoginPage(htmlDoc, "//input[@type=\"hidden\" and @name=\"tenantName\"]/@value");


                        // A null password is sent as an empty string, and the user name goes out
                        // as both username and userid.
                        var loginForm = new Dictionary<string, string>
                        { 
                            { "username", _credentials.UserName },
                            { "password", _credentials.Password?.ConvertToUnsecureString() ?? "" },
                            { "userid", _credentials.UserName },
                            { "request_id", request_id },
                            { "error_code", error_code },
                            { "buttonAction", "local" },
                            { "tenantDisplayName", tenantDisplayName },
                            { "tenantName", tenantName },
                            { "rememberMe", "no" }
                        };

                        using (var httpContent = new FormUrlEncodedContent(loginForm))
                        {
                            // Replaces the headers FormUrlEncodedContent set with a plain
                            // Content-Type of application/x-www-form-urlencoded.
                            httpContent.Headers.Clear();
                            httpContent.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                            // Credentials are posted to a fixed path on the login host. Only a 302
                            // counts as success; anything else gives null.
                            var postResponse = authClient.PostAsync("/oam/server/auth_cred_submit", httpContent).ConfigureAwait(false).GetAwaiter().GetResult();

                            if (postResponse.StatusCode != HttpStatusCode.Found)
                                return null;

                            var postLocation = postResponse.Headers.Location;

                            // Only the path and query of the redirect are kept, so the request
                            // resolves against the server's BaseAddress through the core client
                            // whatever host the redirect named.
                            var postWithAuthTokenResponse = client.GetAsync(postLocation.PathAndQuery).ConfigureAwait(false).GetAwaiter().GetResult();

                            if (postWithAuthTokenResponse.StatusCode != HttpStatusCode.Found)
                                return null;

                            // The raw Location text must equal /HyperionPlanning/SmartView,
                            // ignoring case, so "/hyperionplanning/smartview" passes while an
                            // absolute URL to the same place does not.
                            if (!postWithAuthTokenResponse.Headers.Location.OriginalString.Equals("/HyperionPlanning/SmartView", StringComparison.InvariantCultureIgnoreCase))
                                return null;

                            // Cookies are read from the shared handler for the server's base
                            // address. cookie.ToString() gives "name=value", and the last cookie
                            // whose text starts with OAMAuthnCookie becomes the token; if none
                            // matches, the token stays null and null is returned.
                            var cookies = _handler.CookieContainer.GetCookies(client.BaseAddress);
                            foreach (var cookie in cookies)
                            {
                                if (cookie.ToString().StartsWith("OAMAuthnCookie"))
                                    _authToken = cookie.ToString();
                            }
                        }
                    }
                }
            }

            // Returns the cached token, or null when no credentials are set or sign-in found no
            // cookie.
            return _authToken;



        }


        private string GetHiddenInputValueFromLoginPage(HtmlDocument htmlDoc, string xPathQuery)
        {
            // Reads the value attribute of the node the query selects; a missing node yields null.
            string result = htmlDoc.DocumentNode.SelectSingleNode(xPathQuery)?.GetAttributeValue("value", null);

            // A literal "null" value is treated as missing.

            if (result == "null")
                result = null;

            // Decoding turns entities into characters, for example "&amp;" into "&", so the form
            // encoder does not encode it twice.
            return (result != null) ? HttpUtility.HtmlDecode(result) : result;

        }


    }
}
