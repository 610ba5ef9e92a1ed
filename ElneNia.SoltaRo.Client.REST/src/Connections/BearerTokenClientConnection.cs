/*
 * Holds one authenticated HTTP session to the REST server described by an
 * IConnectionConfiguration, logging in with stored user credentials to obtain a bearer token.
 * Every Execute*CommandAsync call gets the shared client lazily through GetServerHttpClient. On a
 * 401 answer it logs in once through TryConnectIfUnauthorized and resends the request.
 * Availability is cached in _available and tested by a GET of security/whoami, so reading
 * Available or Connected can trigger network calls and even a login. Configuration change events
 * tear down either the client or the whole handler, and Dispose unsubscribes, blocks further use
 * and drops the credentials.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.Utils;
using ElneNia.SoltaRo.Framework.Data.Identity;
using ElneNia.SoltaRo.Framework.Data.Security;
using System.Threading;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Client.REST.Connections
{
    public class BearerTokenClientConnection : IConnection
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Tri-state availability cache. Null means not yet tested, or the last test threw, so the
        /// next Available read runs a whoami test. True or false is the last tested result, kept
        /// until DestroyServerHttpHandler clears it.
        /// </summary>
        private bool? _available = null;
        /// <summary>
        /// Credential cache set by SetCredentials, keyed by the server URL at that moment and the
        /// "Bearer" scheme. It is null until credentials are given and again after
        /// ClearCredentials.
        /// </summary>
        private ICredentials _credentials = null;
        /// <summary>
        /// Token from the last successful login. It is non-null only between SetBearerToken and the
        /// next ClearBearerToken, and Connected tests it.
        /// </summary>
        private string _bearerToken = null;
        /// <summary>
        /// Static, so one lock is shared by every instance in the process. Monitor locks are
        /// re-entrant, which lets ClearBearerToken call GetServerHttpClient while already holding
        /// it.
        /// </summary>
        private static readonly object Lock = new object();
        private bool _disposed = false;
        /// <summary>
        /// Handler and client are built lazily by GetServerHttpClient. The client does not own the
        /// handler, so the client can be replaced while the handler and its cookie, certificate and
        /// decompression settings stay.
        /// </summary>
        private HttpClientHandler _handler = null;
        private HttpClient _client = null;

        /// <summary>
        /// Builds its own client logger through LogUtils. Throws ArgumentNullException for a null
        /// configuration, and subscribes to the configuration's change events until Dispose.
        /// </summary>
        public BearerTokenClientConnection(IConnectionConfiguration configuration, bool debugLogging)
        {
            _logger = LogUtils.CreateClientLogger("${baseDir}/Logs/");
            _logger.IsEnabled(debugLogging ? LogLevel.Debug : LogLevel.Information);

            if (configuration == null)
            {
                _logger.LogError("Client connection configuration is required.");
                throw new ArgumentNullException(nameof(configuration), "Required REST API Server connection configuration information cannot be null.");
            }

            Configuration = configuration;
            Configuration.ConfigurationChanged += OnConnectionConfigurationChanged;
        }

        /// <summary>
        /// Same as the other constructor, but logs through the supplied logger.
        /// </summary>
        public BearerTokenClientConnection(ILogger logger, IConnectionConfiguration configuration)
        {
            _logger = logger;

            if (configuration == null)
            {
                _logger.LogError("Client connection configuration is required.");
                throw new ArgumentNullException(nameof(configuration), "Required REST API Server connection configuration information cannot be null.");
            }

            Configuration = configuration;
            Configuration.ConfigurationChanged += OnConnectionConfigurationChanged;
        }

        public IConnectionConfiguration Configuration { get; }

        /// <summary>
        /// The decision to test is taken under the lock, and it is made only when the connection is
        /// not disposed and no result is cached; Refresh itself runs outside the lock. Returns
        /// false when the test threw, because _available is then null.
        /// </summary>
        public bool Available
        {
            get
            {
                bool refresh;
                lock(Lock)
                {
                    refresh = !_disposed && !_available.HasValue;
                }
                if (refresh)
                {
                    Refresh();
                }
                return _available.GetValueOrDefault();
            }
        }

        /// <summary>
        /// True only when the connection is not disposed, the whoami test succeeds and a token is
        /// held. Reading it may itself run that test, and so a login, when no availability is
        /// cached.
        /// </summary>
        public bool Connected
        {
            get
            {
                return !_disposed && Available && _bearerToken != null;
            }
        }

        /// <summary>
        /// Reports the live client's base address when a client exists; otherwise it builds the
        /// same URI from the configuration without creating a client.
        /// </summary>
        public string Url
        {
            get
            {
                return (_client?.BaseAddress ?? new Uri(Configuration.GetServerUrl(), UriKind.Absolute)).ToString();
            }
        }

        /// <summary>
        /// Blocks the caller until the whoami test finishes. TestConnection catches every
        /// exception, so this never throws, and a failed test just leaves _available null.
        /// </summary>
        public void Refresh()
        {
            TestConnection().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Disposes the client and handler and clears cached availability. With resetAuthentication
        /// it also drops the token and stored credentials, so the next request cannot log in until
        /// SetCredentials is called again.
        /// </summary>
        public void Reset(bool resetAuthentication = false)
        {
            _logger.LogDebug("Resetting connection" + (resetAuthentication ? " including cached credentials." : "") + ".");

            DestroyServerHttpHandler();
            if (resetAuthentication)
            {
                // Runs after the client is disposed, so ClearBearerToken finds no Authorization
                // header; it only forgets the token and posts no security/disconnect.
                ClearCredentials();
            }

            _logger.LogDebug("Finished reset operation.");
        }

        /// <summary>
        /// Ends the server session if one is held, then forgets the stored credentials.
        /// </summary>
        public void ClearCredentials()
        {
            ClearBearerToken();
            lock (Lock)
            {
                _credentials = null;
            }
        }

        /// <summary>
        /// Ends any current session first, then stores the credentials keyed by the current server
        /// URL. GetLoginCredentials later looks them up by the URL at login time, and
        /// CredentialCache returns null when that URL has no matching entry.
        /// </summary>
        public void SetCredentials(string userName, string password)
        {
            ClearBearerToken();
            var credentialCache = new CredentialCache
            {
                { new Uri(Configuration.GetServerUrl()), "Bearer", new NetworkCredential(userName, password) }
            };
            lock (Lock)
            {
                _credentials = credentialCache;
            }
        }

        /// <summary>
        /// Marks the connection disposed under the lock so GetServerHttpClient refuses new work,
        /// and unsubscribes only on the first call. It then resets everything, including
        /// credentials; a second call just repeats the reset.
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
            Reset(true);
        }

        /// <summary>
        /// Sends the GET. On a 401 it logs in once with the stored credentials and, if that leaves
        /// the connection Connected, resends the request and returns the second response. A failed
        /// login throws out of this method as ConnectionFailedException or
        /// NullLoginCredentialsException instead of returning the 401. Example: GET "items" returns
        /// 401, connect returns 200 with a token, the header is set, and the GET is resent.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand)
        {
            var response = await GetServerHttpClient().GetAsync(restCommand).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of GET command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient().GetAsync(restCommand).ConfigureAwait(false);
            }
            return response;
        }

        /// <summary>
        /// Same retry flow as the overload above. The token cancels the two GETs but not the
        /// synchronous login between them.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand, CancellationToken cancellationToken)
        {
            var response = await GetServerHttpClient().GetAsync(restCommand, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of GET command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient().GetAsync(restCommand, cancellationToken).ConfigureAwait(false);
            }
            return response;
        }

        /// <summary>
        /// DELETE with the same single login-and-resend on 401 as the GET overloads.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand)
        {
            var response = await GetServerHttpClient().DeleteAsync(restCommand).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of DELETE command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient().DeleteAsync(restCommand).ConfigureAwait(false);
            }
            return response;
        }

        /// <summary>
        /// Cancellable DELETE; the token is not passed to the login step.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand, CancellationToken cancellationToken)
        {
            var response = await GetServerHttpClient().DeleteAsync(restCommand, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of DELETE command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient().DeleteAsync(restCommand, cancellationToken).ConfigureAwait(false);
            }
            return response;
        }

        /// <summary>
        /// POST with the login-and-resend on 401, except for the login and logout commands
        /// themselves. The same HttpContent object is sent again on retry.
        /// </summary>
        public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent)
        {
            var response = await GetServerHttpClient().PostAsync(restCommand, requestContent).ConfigureAwait(false);
            // AuthenticateToApi posts security/connect itself, so retrying that command on 401
            // would call AuthenticateToApi again and recurse. A caller posting security/disconnect
            // likewise gets its 401 back rather than triggering a fresh login.
            if (restCommand != "security/connect" && restCommand != "security/disconnect" && response.StatusCode == HttpStatusCode.Unauthorized && TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of POST command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient().PostAsync(restCommand, requestContent).ConfigureAwait(false);
            }
            return response;
        }

        public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent,
            CancellationToken cancellationToken)
        {
            var response = await GetServerHttpClient().PostAsync(restCommand, requestContent, cancellationToken)
                .ConfigureAwait(false);
            // Same exclusions as the non-cancellable overload.
            if (restCommand != "security/connect" && restCommand != "security/disconnect" && response.StatusCode == HttpStatusCode.Unauthorized &&
                TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of POST command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient().PostAsync(restCommand, requestContent, cancellationToken)
                    .ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// PATCH is sent as a hand-built request message. The retry builds a new HttpRequestMessage
        /// because HttpClient rejects sending the same message twice, while the body content object
        /// is reused.
        /// </summary>
        public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent)
        {
            var response = await GetServerHttpClient()
                .SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent })
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of PATCH command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient()
                    .SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent })
                    .ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// Cancellable PATCH, with the same fresh-message retry as above.
        /// </summary>
        public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent,
            CancellationToken cancellationToken)
        {
            var response = await GetServerHttpClient().SendAsync(
                    new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && TryConnectIfUnauthorized())
            {
                _logger.LogDebug("Retry of PATCH command '" + restCommand + "' needed after authorization was required.");
                return await GetServerHttpClient().SendAsync(
                        new HttpRequestMessage(new HttpMethod("PATCH"), restCommand) { Content = requestContent }, cancellationToken)
                    .ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// Availability test: OK from security/whoami means available, and any other status means
        /// not available. A 401 here first goes through the login path inside
        /// ExecuteGetCommandAsync, so missing credentials throw NullLoginCredentialsException,
        /// which lands in the catch.
        /// </summary>
        private async Task TestConnection()
        {
            try
            {
                var response = await ExecuteGetCommandAsync("security/whoami").ConfigureAwait(false);
                var responseCode = response.StatusCode;

                _available = responseCode == HttpStatusCode.OK;
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Encountered an error while attempting to test the status of this connection: " + ex.Message);

                // Null rather than false, so the next Available read tests again instead of
                // caching the failure.
                _available = null;
            }
        }

        /// <summary>
        /// AuthenticateToApi throws on any failure, so reaching Connected means a token was set.
        /// Connected still re-checks disposal and availability, and a false result here makes the
        /// caller return the original 401.
        /// </summary>
        private bool TryConnectIfUnauthorized()
        {
            AuthenticateToApi();
            return Connected;
        }

        /// <summary>
        /// Blocking login. It posts a JSON SoltaRoLoginRequestDto built from the stored credentials
        /// to security/connect and, on 200, reads a TokenDto and installs its token as the default
        /// Bearer header. Any non-200 status ends in ConnectionFailedException carrying the status
        /// code. Other exceptions are wrapped in ConnectionFailedException, except
        /// NullLoginCredentialsException, which passes through unchanged.
        /// </summary>
        private void AuthenticateToApi()
        {
            // Removes the old session first, so the connect request goes out without the previous
            // Authorization header.
            ClearBearerToken();

            HttpStatusCode statusCode;
            string errorMessage;

            try
            {
                _logger.LogDebug("Attempting login to REST server.");

                // Throws NullLoginCredentialsException when no credentials were set. A null result
                // from the cache, meaning no entry for the current URL, instead fails on the next
                // line and becomes ConnectionFailedException.
                var credentialInfo = GetLoginCredentials();
                var requestObj = new SoltaRoLoginRequestDto
                {
                    UserName = credentialInfo.UserName,
                    Password = credentialInfo.Password
                };

                var requestBody = new StringContent(JsonConvert.SerializeObject(requestObj));
                requestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                // Goes through ExecutePostCommandAsync, which skips its 401 retry for this
                // command, so a rejected login returns here instead of recursing.
                var response = ExecutePostCommandAsync("security/connect", requestBody)
                    .ConfigureAwait(false).GetAwaiter().GetResult();

                statusCode = response.StatusCode;
                if (statusCode == HttpStatusCode.OK)
                {
                    var responseContent = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    var tokenInfo = JsonConvert.DeserializeObject<TokenDto>(responseContent);

                    // Relies on the client created by the connect POST above.
                    SetBearerToken(tokenInfo.Token);

                    _logger.LogDebug("Successfully authenticated to the REST server as " + credentialInfo.UserName + ".");
                    return;
                }
            }
            catch (NullLoginCredentialsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Encountered an error while attempting to connect and retrieve a bearer token: " + ex.Message);
                throw new ConnectionFailedException("An error occurred trying to connect to the REST server.", ex);
            }

            // Reached only for a non-OK status, because the OK branch returns and exceptions
            // throw.
            errorMessage = $"Failed to authenticate to the REST server. Status code: {statusCode}.";
            _logger.LogError(errorMessage);

            throw new ConnectionFailedException(errorMessage);
        }

        /// <summary>
        /// Ends the server session and forgets the token. The disconnect POST is sent only when
        /// both a token and the client's Authorization header exist. A failure of that POST is
        /// logged at debug level and ignored, so the local state is always cleared.
        /// </summary>
        private void ClearBearerToken()
        {
            lock (Lock)
            {
                if (_bearerToken != null && _client?.DefaultRequestHeaders?.Authorization != null)
                {
                    try
                    {
                        _logger.LogDebug("Found a bearer token. Attempting to disconnect from server.");

                        // Posted directly on the client rather than through
                        // ExecutePostCommandAsync, so no login retry can follow. It runs while the
                        // lock is held, which re-entrant locking allows.
                        GetServerHttpClient().PostAsync("security/disconnect", new StringContent("{}")).ConfigureAwait(false).GetAwaiter().GetResult();

                        _logger.LogDebug("Finished disconnecting from server.");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Encountered an error attempting to disconnect from server.");
                    }
                }
                // Always cleared, even when no disconnect was sent.
                _bearerToken = null;
                if (_client?.DefaultRequestHeaders?.Authorization != null)
                {
                    _client.DefaultRequestHeaders.Authorization = null;
                }
            }
        }

        /// <summary>
        /// Expects _client to exist already. The header is in place before the token is recorded,
        /// so Connected cannot see the token before the header is set.
        /// </summary>
        private void SetBearerToken(string bearerToken)
        {
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            lock (Lock)
            {
                _bearerToken = bearerToken;
            }
        }

        /// <summary>
        /// Looks up the stored credential for the current server URL and the "Bearer" scheme. Any
        /// exception, including the NullReferenceException when SetCredentials was never called,
        /// becomes NullLoginCredentialsException. serverUrl stays null in the message if the
        /// configuration itself threw.
        /// </summary>
        private NetworkCredential GetLoginCredentials()
        {
            string serverUrl = null;
            try
            {
                serverUrl = Configuration.GetServerUrl();
                return _credentials.GetCredential(new Uri(serverUrl), "Bearer");
            }
            catch (Exception ex)
            {
                throw new NullLoginCredentialsException("Unable to retrieve credentials for '" + serverUrl + "'.", ex);
            }
        }

        /// <summary>
        /// Ignores events after disposal and events without
        /// ConnectionConfigurationChangedEventArgs. RestartApplication and ResetAllConnections
        /// rebuild everything and drop credentials. ResetCurrentConnection replaces only the
        /// HttpClient (timeout, base address, Accept and keep-alive headers) and keeps the handler.
        /// None does nothing.
        /// </summary>
        private void OnConnectionConfigurationChanged(object sender, EventArgs e)
        {
            if(!_disposed &&
               e is ConnectionConfigurationChangedEventArgs configChangedArgs)
            {
                // The null checks skip the reset when nothing has been built yet, so credentials
                // set before first use survive such changes.
                if ((configChangedArgs.ChangeImpact == ConfigurationChangedImpact.RestartApplication ||
                     configChangedArgs.ChangeImpact == ConfigurationChangedImpact.ResetAllConnections) &&
                    (_client != null || _handler != null))
                {
                    Reset(true);
                }

                if (configChangedArgs.ChangeImpact == ConfigurationChangedImpact.ResetCurrentConnection &&
                    _client != null)
                {
                    DestroyServerHttpClient();
                }
            }
        }

        /// <summary>
        /// Single factory for the shared client. Under the lock it builds the handler and then the
        /// client, either on first use or after they were destroyed, so concurrent callers get the
        /// same instance. Throws ObjectDisposedException after Dispose.
        /// </summary>
        private HttpClient GetServerHttpClient()
        {
            lock(Lock)
            {
                if(_disposed)
                {
                    throw new ObjectDisposedException("The connection has been disposed and can no longer be used. Please create a new connection and try again.");
                }
                if(_handler == null)
                {
                    _handler = new HttpClientHandler
                    {
                        UseCookies = Configuration.UseCookies
                    };
                    if(Configuration.AcceptAllCertificates)
                    {
                        _handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => { return true; };
                    }
                    // Decompression is enabled only when the handler supports it; otherwise the
                    // setting has no effect.
                    if(Configuration.UseCompression && _handler.SupportsAutomaticDecompression)
                    {
                        _handler.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
                    }
                }
                if(_client == null)
                {
                    // disposeHandler is false, so DestroyServerHttpClient can dispose this client
                    // and keep the handler. A RequestTimeout of 0 means no timeout; for example,
                    // 30 gives 30 seconds.
                    _client = new HttpClient(_handler, false)
                    {
                        Timeout = Configuration.RequestTimeout == 0 ?
                            System.Threading.Timeout.InfiniteTimeSpan :
                            TimeSpan.FromSeconds(Configuration.RequestTimeout),
                        BaseAddress = new Uri(Configuration.GetServerUrl(), UriKind.Absolute)
                    };
                    // A value of 0 leaves the limit unchanged. Otherwise this sets the
                    // process-wide ServicePointManager default, which affects every connection,
                    // after casting the uint to int.
                    if(Configuration.ConcurrentRequestLimit != 0)
                    {
                        ServicePointManager.DefaultConnectionLimit = (int)Configuration.ConcurrentRequestLimit;
                    }

                    _client.DefaultRequestHeaders.Accept.Clear();
                    // The Accept header uses the configured content type, falling back to
                    // application/json when that is null, empty or whitespace.
                    var contentType = new MediaTypeWithQualityHeaderValue(String.IsNullOrWhiteSpace(Configuration.ContentType) ?
                        Constants.DefaultSoltaRoServerContentType :
                        Configuration.ContentType);
                    _client.DefaultRequestHeaders.Accept.Add(contentType);

                    if (Configuration.KeepAlive)
                        _client.DefaultRequestHeaders.Connection.Add("keep-alive");
                }
                return _client;
            }
        }

        /// <summary>
        /// Full teardown: disposes the client and handler and clears the availability cache, so the
        /// next Available read tests again. The token and credentials are left for the caller to
        /// handle.
        /// </summary>
        private void DestroyServerHttpHandler()
        {
            lock(Lock)
            {
                _client?.Dispose();
                _client = null;
                _handler?.Dispose();
                _handler = null;
                _available = null;
            }
        }

        /// <summary>
        /// Replaces only the client; the handler, the token field and cached availability stay.
        /// </summary>
        private void DestroyServerHttpClient()
        {
            lock (Lock)
            {
                _client?.Dispose();
                _client = null;
            }
        }
    }

}
