/*
 * Keeps one HTTP session to a TM1 REST service: a single lazily built HttpClient and handler, plus
 * nullable status flags (available, supported, stopped or starting, connected, session id) that
 * are filled by probing the ActiveSession endpoint and cleared by Reset. Property getters run that
 * probe the first time a flag is read. Connect picks an authorization scheme from the modes parsed
 * out of the server's WWW-Authenticate challenge and then probes again to confirm the session. The
 * Execute methods and RetrieveCubeView send requests through the same client, so headers set by
 * Connect or SetSessionContext apply to them. Dispose closes an open session and then drops the
 * client and all cached state.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ElneNia.HttpRecorder.Factories;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using TM1REST.Server;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// Represents an http connection to a TM1 REST Service
    /// </summary>
    public class RESTConnection : IDisposable
    {
        #region Public Properties

        /// <summary>
        /// Gets the server authentication information.
        /// </summary>
        /// <returns>
        /// The entire server authentication information. This
        /// includes whether or not the server supports authentication
        /// and, if so, which modes of authentication are supported
        /// and which authentication parameters must be supplied,
        /// if any, when reporting or requesting supported authentication.
        /// </returns>
        public IServerAuthentication AuthenticationOptions
        {
            // _authentication is only filled by PopulateAuthenticationFromAuthHeader when the
            // ActiveSession probe answers 401 or 403. After Refresh it can therefore still be
            // null, for example when the probe finds an existing session or the request fails.
            get
            {
                // C# lock is re-entrant on the same thread, so Refresh can take _lock again inside
                // TestActiveSessionResponse without deadlocking.
                lock (_lock)
                {
                    if (_authentication == null)
                    {
                        Refresh();
                    }

                    return _authentication;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the server represented
        /// by this connection is available.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is available; otherwise, <c>false</c>.
        /// </value>
        public bool Available
        {
            get
            {
                lock (_lock)
                {
                    // Null means "not probed since the last Reset". TestActiveSessionResponse sets
                    // this flag on every path that does not throw, so the probe runs once and
                    // later reads use the cached value.
                    if (_available == null)
                    {
                        Refresh();
                    }

                    // Comparing the nullable flag with true turns the cached true/false into a
                    // plain bool.
                    return (_available == true);
                }
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether this instance is connected to the TM1 REST server.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public bool Connected
        {
            get
            {
                lock (_lock)
                {
                    // Connected reflects the latest probe only: it is true while that probe
                    // returned a non-zero session id.
                    if (_connected == null)
                    {
                        Refresh();
                    }

                    return (_connected == true);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is supported.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is supported; otherwise, <c>false</c>.
        /// </value>
        public bool IsSupported
        {
            get
            {
                lock (_lock)
                {
                    // A server counts as supported when it is stopped or starting (503), when it
                    // challenges for credentials (401/403), or when the parsed session tuple's
                    // first value is true.
                    if (_isSupported == null)
                    {
                        Refresh();
                    }

                    return (_isSupported == true);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is stopped.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is stopped; otherwise, <c>false</c>.
        /// </value>
        public bool IsStoppedOrStarting
        {
            get
            {
                lock (_lock)
                {
                    // This is true only when the last probe got HTTP 503 Service Unavailable.
                    if (_isStoppedOrStarting == null)
                    {
                        Refresh();
                    }

                    return (_isStoppedOrStarting == true);
                }
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether this connection is using impersonation to login as a different user.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this connection is using impersonation; otherwise, <c>false</c>.
        /// </value>
        public bool UsingImpersonation { get; set; }

        /// <summary>
        /// Gets the last attempted connection status code
        /// that was received from the target TM1 REST server.
        /// </summary>
        /// <value>
        /// Last attempted connect status.
        /// </value>
        public HttpStatusCode LastAttemptedConnectStatus { get; set; }
        
        /// <summary>
        /// Gets the server properties for the target TM1 REST server. This is retrieved if not already cached.
        /// </summary>
        /// <value>
        /// The properties.
        /// </value>
        public RESTServerProperties Properties
        {
            get
            {
                // Reading Available, IsSupported and IsStoppedOrStarting inside the condition may
                // itself start a probe. The lock is re-entrant, so this is allowed while _lock is
                // already held.
                lock (_lock)
                {
                    //return nothing if the connection is not available or supported
                    if (_properties == null && Available && IsSupported && !IsStoppedOrStarting)
                    {
                        // The query runs synchronously under the lock with a token that is never
                        // cancelled. A Properties read therefore blocks every other locked member
                        // until the server answers.
                        var task = RESTFactory.RunSingleGetQuery<ServerPropertiesGetTask>(this, new CancellationToken(), "Properties", "Server", RESTCallPreflightCheckLevel.CheckConnectionOnly).ConfigureAwait(false).GetAwaiter().GetResult();

                        // The parsed value is kept only when the task validates. Otherwise the
                        // fallback below builds properties from configuration.
                        if (task != null && task.ValidateTask())
                        {
                            _properties = task.ParsedResponseValue;
                        }
                        // The task is disposed whether it validated or not. The parsed value has
                        // already been copied into _properties.
                        task?.Dispose();

                        // Fallback: missing port numbers become 0, and the authentication mode and
                        // gateway URL come from AuthenticationOptions, so only the name, ports and
                        // SSL flag reflect configuration.
                        if (_properties == null)
                        {
                            _properties = new RESTServerProperties(null, _configuration.Name,
                                _configuration.NonRestServerPortNumber ?? 0, _configuration.NonRestClientPortNumber ?? 0, _configuration.RestPortNumber ?? 0,
                                _configuration.UseSsl, null, null, AuthenticationOptions.AuthenticationMode, AuthenticationOptions.CognosGatewayUrl, 0);
                        }
                    }

                    // This stays null while the server is unavailable, unsupported or stopped, so
                    // each read checks again. Once set, it is kept until Disconnect clears it
                    // through DestroyServerConnectionSettings.
                    return _properties;
                }
            }
        }
        
        /// <summary>
        /// Gets the session identifier.
        /// </summary>
        /// <value>
        /// The session identifier.
        /// </value>
        public long SessionId
        {
            get
            {
                lock (_lock)
                {
                    // The probe runs again only while connected with no id cached. A disconnected
                    // connection returns 0 without a server call.
                    if (Connected && _sessionId == null)
                    {
                        Refresh();
                    }

                    // 0 means "no session"; TestActiveSessionResponse uses the same rule to decide
                    // Connected.
                    return _sessionId ?? 0;
                }
            }
        }

        /// <summary>
        /// Gets the response provided by the server upon connecting with the username and password credentials.
        /// </summary>
        /// <value>
        /// The response returned by the server after connecting.
        /// </value>
        public string TM1SessionId
        {
            get
            {
                lock (_lock)
                {
                    // The probe leaves this null whenever there is no session or no TM1SessionId
                    // cookie, so every read in that state sends another ActiveSession request.
                    if (_tm1SessionId == null)
                    {
                        Refresh();
                    }
                    
                    // The value is the TM1SessionId cookie read from the handler's cookie
                    // container for the client's base address.
                    return _tm1SessionId;
                }
            }
        }

        /// <summary>
        /// Gets the version of the TM1 server.
        /// </summary>
        /// <value>
        /// The version. Or null if unknown/not connected.
        /// </value>
        public Version? Version
        {
            get
            {
                // This is null whenever Properties is null, that is, when the server is
                // unavailable, unsupported or stopped.
                return Properties?.ProductVersion;
            }
        }

        /// <summary>
        /// Gets the name of the current server being connected to.
        /// </summary>
        /// <value>
        /// The name of the server.
        /// </value>
        public string ServerName
        {
            get
            {
                // The name comes straight from configuration. It needs no server call and does not
                // depend on connection state.
                return _configuration.Name;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Login to the target TM1 REST server at the specified URI.
        /// </summary>
        /// <param name="credentials">The server credentials.</param>
        public void Connect(IServerCredentials credentials)
        {
            // The whole login runs under the lock, so no other thread can rebuild the client or
            // overwrite the probe flags between setting the headers and confirming the session.
            lock (_lock)
            {
                // The guards below may each start a probe on first read. They are checked in
                // order: already connected, unreachable, stopped or starting, and only then
                // missing credentials.
                if (Connected)
                {
                    throw new InvalidOperationException("You are already connected to the server.");
                }

                if (Available == false)
                {
                    throw new InvalidOperationException("The server does not appear to be available at this time.");
                }

                if (IsStoppedOrStarting == true)
                {
                    throw new InvalidOperationException("This server is currently stopped or starting up. Please try again later.");
                }

                if (credentials == null)
                {
                    throw new InvalidOperationException("Credentials are required in order to connect to the server.");
                }

                //signing on is going to require a client...
                //using this to indicate connection confirmation after connection
                var client = GetServerHttpClient();

                // Schemes are tried in a fixed order: Bearer, Native, Integrated, CAM namespace,
                // CAM passport. The first scheme whose mode bit the server advertised and whose
                // credential fields are present wins. For example, a server advertising
                // Native|Bearer, given both a token and a user name, gets Bearer.
                if ((AuthenticationOptions.AuthenticationMode & ServerAuthenticationMode.Bearer) == ServerAuthenticationMode.Bearer && credentials.BearerToken != null)
                {
                    // The secure token is turned into a plain string only to build the header
                    // value.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credentials.BearerToken.ConvertToUnsecureString());
                }
                else if ((AuthenticationOptions.AuthenticationMode & ServerAuthenticationMode.Native) == ServerAuthenticationMode.Native && !string.IsNullOrWhiteSpace(credentials.UserName))
                {
                    //generate connection info as native...
                    string token = System.Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials.UserName + ":" + credentials.Password?.ConvertToUnsecureString()));

                    // Native login sends Basic with the Base64 of the ASCII text "user:password";
                    // a null password leaves "user:". For example, user "a" with password "b"
                    // gives "YTpi". Encoding.ASCII turns non-ASCII characters into '?'.
                    SetAuthenticationHeader(client, "Basic Realm=\"TM1\"");
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
                }
                else if ((AuthenticationOptions.AuthenticationMode & ServerAuthenticationMode.Integrated) == ServerAuthenticationMode.Integrated && credentials.NetworkCredentials != null)
                {
                    //generate connection info as integrated

                    //the client will take care of negotiating with the server via the credentials
                    //and the server will provide an encryption token
                    //the client's base address needs to remain constant for this to work
                    //so it is not finalized at this point...
                    //negotiation kickstarts with a 401 response
                    //after the 401 response and subsequent header configurations
                    //we have to reinitialize the http client...
                    SetAuthenticationHeader(client, "Negotiate");
                    // The network credentials are stored before the client is rebuilt, because
                    // GetServerHttpClient only reads _credentials when it creates a new handler.
                    _credentials = credentials.NetworkCredentials;
                    // Reset(false) disposes the current client and handler and clears the status
                    // flags, but keeps the parsed authentication options for the later checks.
                    Reset();
                    // The new handler carries Credentials, so negotiation is done by the handler
                    // instead of by a fixed Authorization header.
                    client = GetServerHttpClient();
                }
                else if ((AuthenticationOptions.AuthenticationMode &ServerAuthenticationMode.Cam) == ServerAuthenticationMode.Cam && !string.IsNullOrWhiteSpace(credentials.CamNamespace) && !string.IsNullOrWhiteSpace(credentials.UserName))
                {
                    //generate connection info as CAM Namespace...
                    string token = System.Convert.ToBase64String(Encoding.ASCII.GetBytes($"{credentials.UserName}:{credentials.Password?.ConvertToUnsecureString() ?? ""}:{credentials.CamNamespace}"));

                    // CAM namespace login sends the Base64 of "user:password:namespace". A null
                    // password becomes empty, so user "u" in namespace "N" with no password
                    // encodes "u::N".
                    SetAuthenticationHeader(client, "CAMNamespace");
                    // This sets the scheme named CAMNamespace together with the encoded token.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("CAMNamespace", token);
                }
                else if ((AuthenticationOptions.AuthenticationMode & ServerAuthenticationMode.Cam) == ServerAuthenticationMode.Cam && credentials.CamPassport != null)
                {
                    //generate connection info as CAM Passport...
                    throw new NotSupportedException("CAM Passport login is not currently supported.");
                }
                else
                {
                    // This is reached when no advertised mode matches the supplied credential
                    // fields, including when the server advertised nothing but Native and no user
                    // name was given.
                    throw new ArgumentException("The provided credentials do not correspond to a login method supported by this server.");
                }

                // The flag is set before the confirmation probe, because the forbidden check below
                // depends on it.
                UsingImpersonation = credentials.UseImpersonation == true;

                // The header value is the name of the user to impersonate. It rides on every
                // request until ClearAuthenticationAndAuthorizationHeaders removes it.
                if (credentials.UseImpersonation == true)
                {
                    //impersonation is accomplished via header
                    client.DefaultRequestHeaders.Add(ImpersonateHeaderId, credentials.ImpersonateAsUser);
                }
                
                //the subsequent connection confirmation will be conducted with this http client...
                TestActiveSessionResponse();
                
                // The confirmation probe above records the status code. Only a 403 during
                // impersonation throws. Any other failed login returns quietly, and callers must
                // check Connected.
                if (UsingImpersonation && LastAttemptedConnectStatus == HttpStatusCode.Forbidden)
                {
                    throw new RESTImpersonationFailedException("The impersonation attempt was forbidden either because you did not specify administrative-level credentials or you are trying to impersonate a user who is an equivalent or higher-level administrator.");
                }

                // After confirmation the one-time authentication headers are removed. Later
                // requests rely on the cookies kept by the handler, and for Integrated login on
                // the handler's Credentials.
                ClearAuthenticationAndAuthorizationHeaders(client);
            }
        }

        /// <summary>
        /// Logout of the connected TM1 REST server.
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                // Reading Connected may probe first. The close request is sent only when that
                // shows a live session.
                if (Connected == true)
                {
                    // The same client is used, so the close request carries the session cookie of
                    // the session being ended.
                    var client = GetServerHttpClient();

                    try
                    {
                        // The relative path resolves against the client's BaseAddress. An empty
                        // JSON body is posted, and the call blocks until the server answers.
                        using (var response = client.PostAsync("ActiveSession/tm1.Close", new StringContent("", Encoding.UTF8, "application/json")).ConfigureAwait(false).GetAwaiter().GetResult())
                        {
                            // Any response at all proves the server is reachable, whatever its
                            // status. 204 No Content is the expected result of a successful close.
                            _available = true;
                            if (response.StatusCode == HttpStatusCode.NoContent)
                            {
                                _logger.LogDebug("ElneNia.TM1.REST.Server - " + $"Successfully disconnected from TM1 Server at: '{client.BaseAddress}'. Session='{_tm1SessionId}'.");
                            }
                            else
                            {
                                // Any status other than 204 is only logged. The local state is
                                // still torn down below.
                                _logger.LogInformation("ElneNia.TM1.REST.Server - " + $"Unexpected result attempting to disconnect from TM1 Server at: '{client.BaseAddress}'. Reason/status: '{response.StatusCode}: {response.ReasonPhrase}'.");
                            }
                        }
                    }
                    catch (AggregateException aggex)
                    {
                        // AggregateException is caught before the general handler so its full text
                        // is logged on its own. Neither handler rethrows, so Disconnect never
                        // fails because of the network.
                        _available = false;
                        _logger.LogError("ElneNia.TM1.REST.Server - " + $"Error communicating with Server at:'{client.BaseAddress}'. Additional exception detail listed below.");
                        _logger.LogError("ElneNia.TM1.REST.Server - Exception details for error: " + aggex.ToString());
                    }
                    catch (Exception ex)
                    {
                        _available = false;
                        _logger.LogError("ElneNia.TM1.REST.Server - " + $"Error communicating with Server at:'{client.BaseAddress}'. Exception details: {ex.ToString()}");
                    }

                }

                // Whatever the outcome, the connection is marked disconnected and Unauthorized is
                // recorded as the last status.
                _connected = false;
                LastAttemptedConnectStatus = HttpStatusCode.Unauthorized;
                // Only the stored credentials and cached properties are dropped here. The client,
                // the handler and the handler's cookies survive until Reset runs.
                DestroyServerConnectionSettings();
            }
        }

        /// <summary>
        /// Execute an HTTP POST command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        /// <param name="requestContent">Content of the request.</param>
        public async Task<HttpResponseMessage> ExecutePostCommandAsync(string restCommand, HttpContent requestContent)
        {
           // These methods do not call ValidateStateBeforeCall, and they take the lock only while
           // getting the client. The caller owns the returned response and must dispose it.
           var client = GetServerHttpClient();
           return await client.PostAsync(new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute), requestContent).ConfigureAwait(false);
        }

        /// <summary>
        /// Execute an HTTP PATCH command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        /// <param name="requestContent">Content of the request.</param>
        public async Task<HttpResponseMessage> ExecutePatchCommandAsync(string restCommand, HttpContent requestContent)
        {
            var client = GetServerHttpClient();
            // PATCH has no helper method on HttpClient here, so a request message is built with
            // the method name and sent through SendAsync.
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod("PATCH"), new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute));
            message.Content = requestContent;
            return await client.SendAsync(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Execute an HTTP GET command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        public async Task<HttpResponseMessage> ExecuteGetCommandAsync(string restCommand)
        {
            var client = GetServerHttpClient();
            return await client.GetAsync(new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute)).ConfigureAwait(false);
        }

        /// <summary>
        /// Execute an HTTP DELETE command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        public async Task<HttpResponseMessage> ExecuteDeleteCommandAsync(string restCommand)
        {
            var client = GetServerHttpClient();
            return await client.DeleteAsync(new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute)).ConfigureAwait(false);
        }

        /// <summary>
        /// Execute an HTTP POST command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        /// <param name="requestContent">Content of the request.</param>
        public HttpResponseMessage ExecutePostCommand(string restCommand, HttpContent requestContent)
        {
            var client = GetServerHttpClient();
            // The synchronous variants block on Task.Result. Transport failures therefore arrive
            // wrapped in an AggregateException instead of being thrown directly.
            return client.PostAsync(new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute), requestContent).Result;
        }

        /// <summary>
        /// Execute an HTTP PATCH command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        /// <param name="requestContent">Content of the request.</param>
        public HttpResponseMessage ExecutePatchCommand(string restCommand, HttpContent requestContent)
        {
            var client = GetServerHttpClient();
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod("PATCH"), new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute));
            message.Content = requestContent;
            // The request message is handed to SendAsync and is not disposed here.
            return client.SendAsync(message).Result;
        }

        /// <summary>
        /// Execute an HTTP GET command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        public HttpResponseMessage ExecuteGetCommand(string restCommand)
        {
            var client = GetServerHttpClient();
            // Unlike GetStringAsync, GetAsync does not throw on error statuses. The caller must
            // inspect StatusCode.
            return client.GetAsync(new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute)).Result;
        }

        /// <summary>
        /// Execute an HTTP DELETE command against the current REST connection.
        /// </summary>
        /// <param name="restCommand">The rest command.</param>
        public HttpResponseMessage ExecuteDeleteCommand(string restCommand)
        {
            var client = GetServerHttpClient();
            return client.DeleteAsync(new Uri($"{GetServerUrlFromConfiguration()}{restCommand}", UriKind.Absolute)).Result;
        }

        /// <summary>
        /// Gets the registered HTTP client.
        /// </summary>
        /// <returns></returns>
        public HttpClient GetHttpClient()
        {
            // This returns the shared client, which Reset disposes later. Callers must not dispose
            // it, and header changes they make affect every other call.
            return GetServerHttpClient();
        }

        /// <summary>
        /// Executes a query against the server REST service and retrieves a dataset for the specified view
        /// corresponding to the titles, rows, and columns specified with the specified default titles.
        /// </summary>
        /// <param name="cubeName">Name of the cube.</param>
        /// <param name="viewName">Name of the view.</param>
        /// <param name="titleSelections">The title selections if different than those in the view.</param>
        /// <param name="suppressZeroColumns">Whether to suppress columns that only contain values considered to be zero.</param>
        /// <param name="suppressZeroRows">Whether to suppress rows that only contain values considered to be zero.</param>
        /// <param name="maxCellsPerRequest">The maximum number of cells to retrieve per http request (used for batching/optimization).</param>
        /// <returns>
        /// A ViewResultSet instance containing all view data including titles, rows, and columns; otherwise null.
        /// </returns>
        public ViewResultSet RetrieveCubeView(string cubeName, string viewName, Dictionary<string, string> titleSelections, bool? suppressZeroColumns = null, bool? suppressZeroRows = null, int maxCellsPerRequest = 0)
        {
            // The query runs on the shared client and blocks on Task.Result, so any failure inside
            // GetView surfaces as an AggregateException.
            var client = this.GetServerHttpClient();
            var task = GetView(client, cubeName, viewName, titleSelections, suppressZeroColumns, suppressZeroRows, maxCellsPerRequest);

            return task.Result;
        }

        /// <summary>
        /// Flow: read the dimension names of the view's axes, POST tm1.Execute to create a cellset
        /// with title and suppression overrides, read the axis and cell counts, load the cells in
        /// pages, then delete the cellset.
        /// </summary>
        private async Task<ViewResultSet> GetView(HttpClient client, string cubeName, string viewName, Dictionary<string, string> titleSelections, bool? suppressZeroColumns, bool? suppressZeroRows, int maxCellsPerRequest)
        {
            var viewDataResults = new ViewResultSet();
            // Every URL below is absolute and built from the configured root, so it does not
            // depend on the client's BaseAddress.
            var httpRequestUrlPrefix = GetServerUrlFromConfiguration();
            // The names are encoded for the URL, like the other calls.
            cubeName = RESTTools.EncodeEntityNameForUrlString(cubeName);
            // The encoded names are placed inside the OData key quotes of every URL below,
            // including the Execute and Cellsets calls.
            viewName = RESTTools.EncodeEntityNameForUrlString(viewName);

            //added to provide titles for view
            var getTitleDimensionsResponse = client.GetStringAsync(
                $"{httpRequestUrlPrefix}Cubes('{cubeName}')/Views('{viewName}')/tm1.NativeView/Titles?$expand=Subset($select=Name;$expand=Hierarchy($select=Name;$expand=Dimension($select=Name)))");

            // The four GETs all start before the first await, so they run at the same time.
            var getTitleElementsResponse = client.GetStringAsync(
                $"{httpRequestUrlPrefix}Cubes('{cubeName}')/Views('{viewName}')/tm1.NativeView/Titles?$expand=Selected($select=Name)");

            var getRowDimsResponse = client.GetStringAsync(
                $"{httpRequestUrlPrefix}Cubes('{cubeName}')/Views('{viewName}')/tm1.NativeView/Rows?$expand=Subset($select=Name;$expand=Hierarchy($select=Name;$expand=Dimension($select=Name)))");

            var getColDimsResponse = client.GetStringAsync(
                $"{httpRequestUrlPrefix}Cubes('{cubeName}')/Views('{viewName}')/tm1.NativeView/Columns?$expand=Subset($select=Name;$expand=Hierarchy($select=Name;$expand=Dimension($select=Name)))");

            // GetStringAsync throws on a non-success status, so a missing cube or view fails here
            // before anything is executed.
            var titleDimsResponse = await getTitleDimensionsResponse.ConfigureAwait(false);
            var titleElementsResponse = await getTitleElementsResponse.ConfigureAwait(false);
            var rowDimsResponse = await getRowDimsResponse.ConfigureAwait(false);
            var colDimsResponse = await getColDimsResponse.ConfigureAwait(false);

            // Each axis returns its dimension names in the order the server lists them. The cell
            // indexing in ReadDataFromView relies on that order.
            viewDataResults.ColumnDimensionNames = GetDimensionNamesForViewAxis(colDimsResponse);
            viewDataResults.RowDimensionNames = GetDimensionNamesForViewAxis(rowDimsResponse);

            //title names
            var titleNames = GetDimensionNamesForViewAxis(titleDimsResponse);
            // Selections come from a separate request. They line up with titleNames by position
            // because both requests list the same Titles collection.
            var titleElements = GetTitleSelectionsForView(titleElementsResponse);

            viewDataResults.TitleElements = new List<ViewResultTitleElement>(titleNames.Count);

            // Title pairs are built only when both lists have the same length. For example, titles
            // [Version, Region] with view selections [Actual, East] and titleSelections {Region:
            // West} give Version=Actual and Region=West.
            if (titleNames.Count == titleElements.Count)
            {
                for (var i = 0; i < titleNames.Count; i++)
                {
                    viewDataResults.TitleElements.Add(new ViewResultTitleElement
                    {
                        DimensionName = titleNames[i],
                        ElementName = (titleSelections?.ContainsKey(titleNames[i]) == true) ? titleSelections[titleNames[i]] : titleElements[i]
                    });
                }
            }

            //Create cell set query from view 
            string? cellsetId = null;
            // These counts start at zero so that a failed Execute skips the data load below.
            var columnLabelCount = 0;
            var rowLabelCount = 0;
            var cellCount = 0;
            var viewModifications = new List<string>(3);
            // This holds at most three JSON members: title bindings, SuppressEmptyColumns and
            // SuppressEmptyRows.
            if (titleSelections?.Count > 0)
            {
                //custom titles
                var customTitleModifications = new List<string>(titleSelections.Count);
                // Only selections whose key is one of the view's title dimensions are bound, and
                // they go through each dimension's default hierarchy. For example, {Region: West}
                // becomes "Dimensions('Region')/DefaultHierarchy/Elements('West')".
                customTitleModifications.AddRange(titleSelections.Where(titleSelection => titleNames.Contains(titleSelection.Key)).Select(titleSelection => $"\"Dimensions('{titleSelection.Key}')/DefaultHierarchy/Elements('{titleSelection.Value}')\""));
                // If no key matched a title dimension, no Titles binding is sent at all and the
                // view's own titles stay in force.
                if (customTitleModifications.Count > 0)
                {
                    viewModifications.Add("\"Titles@odata.bind\" : [" + string.Join(",", customTitleModifications) + "]");
                }
            }

            // A null setting adds nothing, so the view's saved suppression setting applies.
            if (suppressZeroColumns != null)
            {
                //zero columns
                viewModifications.Add("\"SuppressEmptyColumns\" : " + (suppressZeroColumns.Value ? "true" : "false"));
            }

            if (suppressZeroRows != null)
            {
                //zero rows
                viewModifications.Add("\"SuppressEmptyRows\" : " + (suppressZeroRows.Value ? "true" : "false"));
            }

            var content = new StringContent("{" + string.Join(",", viewModifications) + "}", Encoding.UTF8, "application/json");
            //Executing the view also provides the cube dimensionality (axis tuple counts).
            //Note: Cells count is not available at this time but can be retrieved from the cellset object.
            var createCellsetFromViewResponse = await client.PostAsync(
            $"{httpRequestUrlPrefix}Cubes('{cubeName}')/Views('{viewName}')/tm1.NativeView/tm1.Execute" +
            "?$expand=Cells/$count,Axes($expand=Tuples/$count)", content).ConfigureAwait(false);

            // Only 201 Created is accepted. Any other status leaves cellsetId null and the counts
            // at zero.
            if (createCellsetFromViewResponse.StatusCode == HttpStatusCode.Created)
            {
                // The body is read by blocking on .Result inside this async method.
                var cellsetIdPayload = JObject.Parse((createCellsetFromViewResponse.Content
                    .ReadAsStringAsync()).Result);

                cellsetId = (string)cellsetIdPayload["ID"];
                var countedAxes = (cellsetIdPayload["Axes"]).Select(t => (int)t["Tuples@odata.count"]).ToList();

                // Axis 1 gives the row count and axis 0 gives the column count.
                rowLabelCount = countedAxes[1];
                columnLabelCount = countedAxes[0];
                // The total cell count decides how many paged requests ReadDataFromView makes.
                cellCount = (int)cellsetIdPayload["Cells@odata.count"];
            }
            else
            {
                // On failure, empty dictionaries are set so callers get empty collections instead
                // of null. They use concurrency level 1 and capacity 0.
                viewDataResults.Columns = new ConcurrentDictionary<int, ViewResultColumn>(1, 0);
                viewDataResults.Rows = new ConcurrentDictionary<int, ViewResultRow>(1, 0);
            }

            //Finally we load the actual data of the view
            if (!string.IsNullOrWhiteSpace(cellsetId) && rowLabelCount > 0 && columnLabelCount > 0 && cellCount > 0)
            {
                // Cells are loaded only when a cellset exists and every count is positive. If
                // Execute succeeded but returned an empty result, Rows and Columns are not
                // assigned here.
                ReadDataFromView(client, viewDataResults, cellsetId, cellCount, rowLabelCount, columnLabelCount, maxCellsPerRequest);

                //Delete cellset
                var deleteCellset = await client.DeleteAsync(httpRequestUrlPrefix + "Cellsets('" + cellsetId + "')").ConfigureAwait(false);
                // The cellset is deleted after the cells have been read, and the delete's status
                // does not affect the returned result.
                var deleteResponse = deleteCellset.IsSuccessStatusCode;
            }
            
            return viewDataResults;
        }

        /// <summary>
        /// The input is an OData collection, {"value":[...]}, and each entry yields
        /// Subset.Hierarchy.Dimension.Name. Null, empty or whitespace input yields an empty list.
        /// </summary>
        private List<string> GetDimensionNamesForViewAxis(string jsonToParse)
        {
            if (!string.IsNullOrWhiteSpace(jsonToParse))
            {
                // Select keeps the server's order, which is the axis order.
                return JObject.Parse(jsonToParse)["value"]
                            .Select(t => (string)t["Subset"]["Hierarchy"]["Dimension"]["Name"]).ToList();
            }

            return new List<string>(0);
        }

        /// <summary>
        /// Each title entry yields the name of its Selected element, in the same order as the
        /// Titles request that produced the dimension names.
        /// </summary>
        private List<string> GetTitleSelectionsForView(string jsonToParse)
        {
            if (!string.IsNullOrWhiteSpace(jsonToParse))
            {
                return JObject.Parse(jsonToParse)["value"]
                            .Select(t => (string)t["Selected"]["Name"]).ToList();
            }

            return new List<string>(0);
        }
        
        /// <summary>
        /// Cells are fetched in pages of maxCellsPerRequest, with up to one concurrency limit's
        /// worth of pages in flight at once. Each cell's ordinal is turned into a row and column,
        /// and row headers, column headers and values are filled in as cells arrive.
        /// </summary>
        private void ReadDataFromView(HttpClient client, ViewResultSet results, string? cellsetId, int cellCount, int rowCount, int colCount, int maxCellsPerRequest)
        {
            var httpRequestUrlPrefix = GetServerUrlFromConfiguration();
            var processors = (uint)Environment.ProcessorCount;
            // The processor count is treated as at least 1.
            processors = processors == 0 ? 1 : processors; //account for possibility of returning 0 processors available
            // The concurrency limit is the larger of the processor count and the configured limit.
            // With 8 processors, a limit of 4 gives 8 and a limit of 16 gives 16. When no limit is
            // configured, the processor count is used.
            var concurrentRequestLimit = processors > (_configuration.ConcurrentRequestLimit ?? 0) ? processors : _configuration.ConcurrentRequestLimit ?? 1;
            var concurrentRequestLimitInt = (int)concurrentRequestLimit;
            
            //Use processor count for optimization...
            maxCellsPerRequest = maxCellsPerRequest <= 0 ? cellCount : maxCellsPerRequest;

            // The dictionaries are sized with the concurrency limit and the expected row and
            // column counts. A non-positive maxCellsPerRequest was replaced above by cellCount,
            // which means one request for all cells.
            results.Rows = new ConcurrentDictionary<int, ViewResultRow>(concurrentRequestLimitInt, rowCount);
            results.Columns = new ConcurrentDictionary<int, ViewResultColumn>(concurrentRequestLimitInt, colCount);

            // This is ceiling division: 10 cells at 4 per request gives 2 + 1 = 3 requests, with
            // the last page holding 2 cells.
            var requestCount = (cellCount / maxCellsPerRequest) + (cellCount % maxCellsPerRequest > 0 ? 1 : 0);
            //prevent divide by 0 error...
            requestCount = requestCount == 0 ? 1 : requestCount;

            // Batches are ceil(requests / limit). For example, 3 requests with limit 8 give 1
            // batch, and 20 requests with limit 8 give 3.
            var possibleRequestBatches = (requestCount / concurrentRequestLimit) + (requestCount % concurrentRequestLimit > 0 ? 1 : 0);
            //prevent divide by 0 error...
            possibleRequestBatches = possibleRequestBatches == 0 ? 1 : possibleRequestBatches;

            // Column headers are built only until every column has been seen. The caller
            // guarantees colCount is positive, so this starts false.
            var completedAllColumnsInLastPayload = colCount == 0;
            for (var batchNum = 0; batchNum < possibleRequestBatches; batchNum++)
            {
                var concurrentRequestStart = batchNum * concurrentRequestLimitInt;
                // Each batch covers the request indexes [start, end). With limit 8 and 20
                // requests, the batches are [0,8), [8,16) and [16,20).
                var concurrentRequestEnd = concurrentRequestStart + (int)concurrentRequestLimit > requestCount ? requestCount : concurrentRequestStart + (int)concurrentRequestLimit;

                var concurrentBatchTasksList = new List<ConfiguredTaskAwaitable<string>>(concurrentRequestEnd - concurrentRequestStart + 1);

                for (var i = concurrentRequestStart; i < concurrentRequestEnd; i++)
                {
                    // Page i skips i*max cells and takes max. For example, i=2 with max 4 reads
                    // ordinals 8 to 11. All requests of a batch start here before any is read.
                    concurrentBatchTasksList.Add(client.GetStringAsync($"{httpRequestUrlPrefix}Cellsets('{cellsetId}')" +
                            $"?$expand=Cells($skip={i * maxCellsPerRequest};$top={maxCellsPerRequest};" +
                            "$select=Ordinal,Value;$expand=Members($select=Name))").ConfigureAwait(false));
                }

                foreach (var wrappedConcurrentTask in concurrentBatchTasksList)
                {
                    // Responses are read in request order, blocking the thread. An error status
                    // makes GetStringAsync throw, which stops the whole load. The next batch
                    // starts only after every response in this batch has been processed.
                    var cellBatchResponse = wrappedConcurrentTask.GetAwaiter().GetResult();
                    var cellBatch = JObject.Parse(cellBatchResponse)["Cells"].Children();

                    foreach (var cellData in cellBatch)
                    {
                        // Ordinals are row-major. With 3 columns, ordinal 7 is row 7/3 = 2 and
                        // column 7%3 = 1. On row 0 the ordinal is below colCount, so using it
                        // directly gives the same column.
                        var ordinal = (int)cellData["Ordinal"];
                        var currentRow = ordinal / colCount;
                        var currentCol = currentRow == 0x00 || colCount == 0 ? ordinal : (ordinal % colCount);

                        // The indexing below treats each cell's member list as the title members
                        // first, then the row-axis members, then the column-axis members.
                        var cellMemberNames = cellData["Members"].Select(t => (string)t["Name"]).ToList();

                        if(completedAllColumnsInLastPayload == false)
                        { 
                            // A column header is built once, from the first cell seen in that
                            // column. Repeated member names within one column are stored only
                            // once.
                            if (!results.Columns.ContainsKey(currentCol))
                            {
                                var newColumnDef = new ViewResultColumn
                                {
                                    ElementNames = new List<string>(results.ColumnDimensionNames.Count)
                                };


                                for (var i = 0; i < results.ColumnDimensionNames.Count; i++)
                                {
                                    if (!newColumnDef.ElementNames.Contains(cellMemberNames[results.TitleElements.Count + results.RowDimensionNames.Count + i]))
                                    {
                                        newColumnDef.ElementNames.Add(cellMemberNames[results.TitleElements.Count + results.RowDimensionNames.Count + i]);
                                    }
                                }

                                // AddOrUpdate keeps an existing definition, so the first header
                                // stored for a column wins.
                                results.Columns.AddOrUpdate(currentCol, newColumnDef, (key, existingColDef) => existingColDef);
                            }

                            //check if we finally have all columns stored..
                            if(results.Columns.Count == colCount)
                            {
                                completedAllColumnsInLastPayload = true;
                            }
                        }

                        // A row is created from the first cell seen in it. Its Values capacity is
                        // the number of columns known at that moment.
                        if (!results.Rows.ContainsKey(currentRow))
                        {
                            results.Rows.AddOrUpdate(currentRow, new ViewResultRow()
                            {
                                ElementNames = new List<string>(results.RowDimensionNames.Count),
                                Values = new ConcurrentDictionary<int, double>(1, results.Columns.Count)
                            }, (key, existingRowDef) => existingRowDef);

                            for (var i = 0; i < results.RowDimensionNames.Count; i++)
                            {
                                //The order of the rows in all payload responses will be the same...so we can omit checking for
                                //whether or not the dimension element has been added thus far...
                                results.Rows[currentRow].ElementNames.Add(cellMemberNames[results.TitleElements.Count + i]);
                            }
                        }

                        // The value text is parsed with the current culture. Empty or non-numeric
                        // values, such as string cells, are stored as 0.
                        var success = double.TryParse(cellData["Value"].ToString(), out var value);
                        // If a column already has a value in this row, that first value is kept.
                        results.Rows[currentRow].Values.AddOrUpdate(currentCol, success ? value : 0, (key, existingValue) => existingValue);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public void Refresh()
        {
            // Refresh always sends a new probe and overwrites the cached flags. Authentication
            // options are filled only if they are still null.
            TestActiveSessionResponse();
        }
        
        /// <summary>
        /// Validates the state of the http client connection before making a call.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// This server is not currently available or This server is not
        /// currently stopped or starting up or This server is not
        /// supported or This server is not running a
        /// supported version of the TM1 REST API
        /// </exception>
        /// <exception cref="UnauthorizedAccessException"><c>UnauthorizedAccessException</c>.</exception>
        public void ValidateStateBeforeCall(bool authRequired = true)
        {
            // Each property read may start a probe. The checks run in order: available, stopped or
            // starting, supported, and then connected, which is checked only when authRequired is
            // true.
            if (Available == false)
            {
                throw new InvalidOperationException("This server is not currently available.");
            }

            if (IsStoppedOrStarting == true)
            {
                throw new InvalidOperationException("This server is currently stopped or starting up. Please try again later.");
            }

            if (IsSupported == false)
            {
                throw new InvalidOperationException("This server is not running a supported version of the TM1 REST API.");
            }

            // UnauthorizedAccessException keeps "not logged in" apart from the
            // InvalidOperationException thrown for server-state problems.
            if (authRequired && Connected == false)
            {
                throw new UnauthorizedAccessException("You are not connected to the TM1 Server.");
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Checks the active session at the configured url payload to store
        /// various connection-related properties.
        /// </summary>
        void TestActiveSessionResponse()
        {
            // This probe is the only place the status flags, the session id and the session cookie
            // value are set from the server. Connect, Refresh and every lazy getter depend on it.
            lock (_lock)
            {
                //check if the tm1 server is available like expected
                //at this specialized endpoint with output
                var task = RESTFactory.RunSingleGetQuery<ActiveSessionGetTask>(this, CancellationToken.None, "ActiveSession", "ActiveSession", RESTCallPreflightCheckLevel.None).ConfigureAwait(false).GetAwaiter().GetResult();

                // Only a parsed task with a response message updates state from the server.
                // Anything else is treated as a total failure in the else branch.
                if (task != null && task.ResponseParsingIsComplete && task.ResponseMessage != null)
                {
                    this.LastAttemptedConnectStatus = task.ResponseMessage.StatusCode;

                    // Available means the request finished without an exception, even when the
                    // status was an error.
                    _available = (task.ResponseException == null);

                    // 503 marks the server as stopped or starting, and that alone also counts as
                    // supported.
                    var isStoppedOrStarting = (LastAttemptedConnectStatus == HttpStatusCode.ServiceUnavailable);
                    _isStoppedOrStarting = isStoppedOrStarting;

                    var sessionInfo = task.ParsedResponseValue;

                    _isSupported = isStoppedOrStarting || sessionInfo?.Item1 == true;

                    _sessionId = sessionInfo?.Item2;
                    // A null or zero session id both mean not connected.
                    _connected = _sessionId.GetValueOrDefault() != 0;
                    // The session cookie is read only when connected and both the handler and
                    // client exist. It is the TM1SessionId cookie stored for the client's base
                    // address.
                    _tm1SessionId = _connected == true && _handler != null && _client?.BaseAddress != null
                        ? _handler.CookieContainer.GetCookies(_client.BaseAddress)["TM1SessionId"]?.Value
                        : null;

                    if (task.ResponseException == null)
                    {
                        // 401 and 403 are the normal answers to an unauthenticated probe, so they
                        // are not logged as failures.
                        var isUnauthorized = task.ResponseMessage.StatusCode == HttpStatusCode.Unauthorized || task.ResponseMessage.StatusCode == HttpStatusCode.Forbidden;
                        // Any other error status is logged at debug level and ends the probe
                        // early. The task is disposed here because the disposal at the end is
                        // skipped.
                        if (task.ResponseMessage.IsSuccessStatusCode == false && !isUnauthorized)
                        {
                            _logger.LogDebug("ElneNia.TM1.REST.Server - " + $"Failed to retrieve active session from server at: '{_client.BaseAddress}' for unexpected reason/status: '{task.ResponseMessage.StatusCode}: {task.ResponseMessage.ReasonPhrase}'.");
                            task.Dispose();
                            return;
                        }

                        if (isUnauthorized)
                        {
                            // Getting a credentials challenge is enough to mark the server as
                            // supported, whatever the response body says.
                            _isSupported = true;

                            // Authentication options are parsed from the first challenge only.
                            // Reset(true) clears them so the next challenge is parsed again.
                            if (_authentication == null)
                            {
                                PopulateAuthenticationFromAuthHeader(task.ResponseMessage.Headers);
                                _logger.LogDebug("ElneNia.TM1.REST.Server - " + $"Successfully retrieved authentication options at: '{_client.BaseAddress}'.");
                            }
                        }
                    }
                    else
                    {
                        // On an exception, Available is already false, and the other flags keep
                        // the values set above.
                        _logger.LogError("ElneNia.TM1.REST.Server - " + $"Error communicating with Server at:'{_client.BaseAddress}'. Exception details: {task.ResponseException.ToString()}");
                    }
                }
                else
                {
                    // A missing or unparsed result marks everything false and the session id 0.
                    // These are concrete values, so getters do not probe again until Reset.
                    _available = false;
                    _isSupported = false;
                    _isStoppedOrStarting = false;
                    _connected = false;
                    _sessionId = 0;
                    _logger.LogError("ElneNia.TM1.REST.Server - " + $"Unable to check active session for server at:'{_client.BaseAddress}'. Request failed.");
                }

                // The null-conditional handles a probe that returned no task.
                task?.Dispose();
            }
        }

        /// <summary>
        /// Sets the flagged state of the http client connection.
        /// </summary>
        /// <param name="resetAuthentication">Indicates if the authentication state should be forgotten.</param>
        void SetRefreshFlags(bool resetAuthentication = false)
        {
            // Setting the flags to null makes the next getter read probe again. The session cookie
            // value, cached properties and stored credentials are not cleared here.
            _available = null;
            _connected = null;
            _isSupported = null;
            _isStoppedOrStarting = null;
            _sessionId = null;
            if (resetAuthentication)
            {
                // Authentication options are forgotten only on request, so a plain Reset keeps the
                // login modes already learned.
                _authentication = null;
            }
        }

        void DestroyServerConnectionSettings()
        {
            // Stored credentials reach a handler only when one is built, so clearing them affects
            // the next handler created after Reset.
            _credentials = null;
            _properties = null;
        }

        /// <summary>
        /// Gets the internal http client.
        /// </summary>
        /// <returns></returns>
        HttpClient GetServerHttpClient()
        {
            // The handler and client are built lazily and then reused until
            // DestroyServerHttpClient. The handler reads _credentials only when it is created, so
            // changed credentials need a Reset to take effect.
            lock (_lock)
            {
                if (_handler == null)
                {
                    //this is where any cert validation or other connection-specific options would go...
                    if (_credentials == null)
                    {
                        // Cookies are enabled so the session cookie set at login is kept and sent
                        // on later requests through the same handler.
                        _handler = new HttpClientHandler() { UseCookies = true };
                    }
                    else
                    {
                        _handler = new HttpClientHandler() { Credentials = _credentials, UseCookies = true};
                    }

                    if (_configuration.AcceptAllCertificates)
                    {
                        // When configured, every server certificate is accepted whatever
                        // validation errors it has.
                        _handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => { return true; };
                    }

                    if (_configuration.UseCompression == true && _handler.SupportsAutomaticDecompression)
                    {
                        // GZip and Deflate decompression are turned on only when compression is
                        // configured and the handler supports it.
                        _handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    }
                }

                if (_client == null)
                {
                    // When the configuration supplies a logging factory, requests pass through the
                    // delegating handler it returns, which wraps the shared handler. Otherwise the
                    // handler is used directly.
                    HttpMessageHandler effectiveHandler = _configuration.HarLoggingFactory is var factory && factory != null
                        ? factory.GetDelegatingHandler(_handler)
                        : _handler;
                    // RequestTimeout is in seconds, and a null value means no timeout. BaseAddress
                    // makes relative paths such as "ActiveSession/tm1.Close" resolve against the
                    // configured root.
                    _client = new HttpClient(effectiveHandler) { Timeout = _configuration.RequestTimeout != null ? TimeSpan.FromSeconds(_configuration.RequestTimeout.Value) : System.Threading.Timeout.InfiniteTimeSpan, BaseAddress = new Uri(GetServerUrlFromConfiguration(), UriKind.Absolute) };

                    if (_configuration.ConcurrentRequestLimit != null)
                    {
                        // ServicePointManager.DefaultConnectionLimit is a process-wide static, so
                        // this setting reaches other HTTP code in the same process.
                        ServicePointManager.DefaultConnectionLimit = (int)_configuration.ConcurrentRequestLimit.Value;
                    }

                    //We could also tweak these request headers (e.g. to support compression)...
                    _client.DefaultRequestHeaders.UserAgent.Clear();
                    // Any default user agent is replaced with a fixed product token.
                    _client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ReportWORQ", "5.0"));
            
                    // JSON becomes the only accepted media type.
                    _client.DefaultRequestHeaders.Accept.Clear();

                    //default to well-formatted json...
                    _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // Keep-alive is asked for so the paged cell requests can reuse connections.
                    _client.DefaultRequestHeaders.Connection.Add("keep-alive");

                    if(!string.IsNullOrWhiteSpace(_configuration.SessionContext))
                    {
                        // The configured session context is applied every time the client is
                        // rebuilt, which replaces any value set earlier through SetSessionContext.
                        _client.DefaultRequestHeaders.Add(SessionContextHeaderId, _configuration.SessionContext);
                    }
                }

                return _client;
            }
        }

        void DestroyServerHttpClient()
        {
            // The client is disposed before its handler. Both are nulled so the next
            // GetServerHttpClient builds fresh ones, which drops the handler's cookies and with
            // them the session cookie.
            _client?.Dispose();
            _client = null;
            _handler?.Dispose();
            _handler = null;
        }

        /// <summary>
        /// Constructs the concatenated, root web page URL for the target TM1 server
        /// based on its configuration.
        /// </summary>
        /// <returns>The URL for the target TM1 server.</returns>
        string? GetServerUrlFromConfiguration()
        {
            lock (_lock)
            {
                string? url = null;
                if (_configuration != null)
                {
                    // A null BasePath falls back to "/api/v1/". Leading and trailing slashes are
                    // then added if missing, so every path ends in "/" and a relative command can
                    // be appended directly.
                    var basePath = _configuration.BasePath ?? "/api/v1/";

                    if (!basePath.StartsWith("/", StringComparison.OrdinalIgnoreCase)) basePath = "/" + basePath;
                    if (!basePath.EndsWith("/", StringComparison.OrdinalIgnoreCase)) basePath = basePath + "/";

                    var protocol = _configuration.UseSsl ? "https://" : "http://";
                    var hostName = _configuration.UseIpV6 ? "[" + _configuration.Address + "]" : _configuration.Address;
                    // A port that is null or 0 is left out, so the protocol's default port
                    // applies.
                    var port = _configuration.RestPortNumber == null || _configuration.RestPortNumber == 0 ? "" : (":" + _configuration.RestPortNumber.ToString());
                    url = protocol + hostName + port + basePath;
                }

                // This returns null only when no configuration is set. The public constructor
                // refuses a null configuration.
                return url;
            }
        }

        /// <summary>
        /// Populates the supported authentication array for the server based on the supplied
        /// WWW-AuthenticationHeader header value retrieved from the server's response.
        /// </summary>
        /// <param name="headers">The http headers returned by the server.</param>
        void PopulateAuthenticationFromAuthHeader(HttpResponseHeaders headers)
        {
            // Every challenge scheme in the WWW-Authenticate header is mapped, ignoring case, to a
            // mode bit, and the bits are ORed together. For example, Basic plus Negotiate gives
            // Native|Integrated. Unknown schemes are ignored.
            lock (_lock)
            {
                var headerValues = headers.WwwAuthenticate;
                ServerAuthenticationMode? serverAuthenticationMode = null;
                string? camNamespace = null;
                string? cognosGatewayUrl = null;

                if (headerValues != null)
                {
                    foreach (var value in headerValues)
                    {
                        switch (value.Scheme.ToLowerInvariant())
                        {
                            case "basic":
                                serverAuthenticationMode = (serverAuthenticationMode.GetValueOrDefault(ServerAuthenticationMode.None) | ServerAuthenticationMode.Native);
                                break;
                            case "negotiate":
                                serverAuthenticationMode = (serverAuthenticationMode.GetValueOrDefault(ServerAuthenticationMode.None) | ServerAuthenticationMode.Integrated);
                                break;
                            case "campassport":
                                serverAuthenticationMode = (serverAuthenticationMode.GetValueOrDefault(ServerAuthenticationMode.None) | ServerAuthenticationMode.Cam);
                                // The CAMPassport challenge parameter is kept as the gateway URL.
                                // If there are several, the last one wins.
                                cognosGatewayUrl = value.Parameter;
                                break;
                            case "camnamespace":
                                serverAuthenticationMode = (serverAuthenticationMode.GetValueOrDefault(ServerAuthenticationMode.None) | ServerAuthenticationMode.Cam);
                                // The CAMNamespace challenge parameter is kept as the namespace,
                                // and again the last one wins.
                                camNamespace = value.Parameter;
                                break;
                            case "bearer":
                                serverAuthenticationMode = (serverAuthenticationMode.GetValueOrDefault(ServerAuthenticationMode.None) | ServerAuthenticationMode.Bearer);
                                break;
                        }
                    }
                }

                // Only a result that is exactly Cam uses the constructor with gateway URL and
                // namespace. Cam combined with other modes keeps the mode bits only. When no
                // scheme is recognised, Native is assumed.
                _authentication = serverAuthenticationMode == ServerAuthenticationMode.Cam ? new ServerAuthentication(cognosGatewayUrl, camNamespace) : new ServerAuthentication(serverAuthenticationMode ?? ServerAuthenticationMode.Native);
            }
        }

        /// <summary>
        /// Sets the client authentication header value.
        /// </summary>
        /// <param name="client">The http client.</param>
        /// <param name="wwwAuthenticateHeaderValue">The WWW authenticate header value.</param>
        void SetAuthenticationHeader(HttpClient client, string wwwAuthenticateHeaderValue)
        {
            // Any existing value is removed first, so the client holds exactly one value for this
            // header. A null client is ignored.
            var authHeader = "WWW-Authenticate";
            if (client?.DefaultRequestHeaders != null)
            {
                if (client.DefaultRequestHeaders.Contains(authHeader))
                {
                    client.DefaultRequestHeaders.Remove(authHeader);
                }

                client.DefaultRequestHeaders.Add(authHeader, wwwAuthenticateHeaderValue);
            }
        }

        /// <summary>
        /// Removes any available authentication and authorization (impersonation) headers
        /// from the supplied HTTP client.
        /// </summary>
        /// <param name="client">The http client.</param>
        void ClearAuthenticationAndAuthorizationHeaders(HttpClient client)
        {
            // This removes the challenge header, the Authorization value and the impersonation
            // header. The session context header and the handler's cookies are left in place.
            var authHeader = "WWW-Authenticate";
            if (client?.DefaultRequestHeaders != null)
            {
                if (client.DefaultRequestHeaders.Contains(authHeader))
                {
                    client.DefaultRequestHeaders.Remove(authHeader);
                }

                client.DefaultRequestHeaders.Authorization = null;

                if (client.DefaultRequestHeaders.Contains(ImpersonateHeaderId))
                {
                    client.DefaultRequestHeaders.Remove(ImpersonateHeaderId);
                }
            }
        }

        /// <summary>
        /// Resets the HTTP client connection by removing relevant credentials.
        /// </summary>
        /// <param name="resetAuthentication">Whether to also clear all the authentication information learned from the server upon a previous login attempt.</param>
        public void Reset(bool resetAuthentication = false)
        {
            // The client and handler are disposed first, then the status flags are cleared, so the
            // next read starts a probe on a new client. Stored credentials are not cleared here,
            // so a rebuilt handler still uses them.
            DestroyServerHttpClient();
            SetRefreshFlags(resetAuthentication);
        }

        /// <summary>
        /// Sets the session context.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        public void SetSessionContext(string sessionContext)
        {
            // This builds the client if needed. Any existing header is replaced, and an empty or
            // whitespace value removes it. If the client is rebuilt later, the configured context
            // applies again.
            lock(_lock)
            {
                var client = GetServerHttpClient();
                if (client?.DefaultRequestHeaders != null)
                {
                    if (client.DefaultRequestHeaders.Contains(SessionContextHeaderId))
                    {
                        client.DefaultRequestHeaders.Remove(SessionContextHeaderId);
                    }

                    if (!string.IsNullOrWhiteSpace(sessionContext))
                    {
                        client.DefaultRequestHeaders.Add(SessionContextHeaderId, sessionContext);
                    }
                }
            }
        }
        #endregion

        #region Private fields
        /// <summary>
        /// The connection configuration.
        /// </summary>
        private readonly IServerConnectionConfiguration _configuration;
        
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        
        /// <summary>
        /// The authentication options
        /// </summary>
        IServerAuthentication? _authentication;

        /// <summary>
        /// Indicate whether the server is available.
        /// </summary>
        bool? _available;

        /// <summary>
        /// Indicates whether a successful connection to the server has been made at least once.
        /// </summary>
        bool? _connected;

        /// <summary>
        /// Indicates whether a successful connection to the server's endpoint capable
        /// of returning connection information has been made at least once.
        /// </summary>
        bool? _isSupported;

        /// <summary>
        /// Indicates whether the server is currently asleep or starting up.
        /// </summary>
        bool? _isStoppedOrStarting;

        /// <summary>
        /// The server properties retrieved during connection.
        /// </summary>
        RESTServerProperties? _properties;

        /// <summary>
        /// The session ID assigned upon a successful connection.
        /// </summary>
        long? _sessionId;

        /// <summary>
        /// The server name
        /// </summary>
        private string _serverName;
        
        /// <summary>
        /// This guards Dispose so the disconnect and reset run only once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Lock object used to block multi-threaded access to stateful information
        /// such as active sessions and http clients and responses.
        /// </summary>
        private object _lock = new object();
        
        /// <summary>
        /// Output from the server upon connecting with the supplied username and password credentials.
        /// </summary>
        string? _tm1SessionId;
        
        /// <summary>
        /// Cached network credentials used to provide authentication for the basis of http operations.
        /// </summary>
        ICredentials? _credentials;


        /// <summary>
        /// Cached object that represents the client handler for web operations that are calling REST commands.
        /// </summary>
        HttpClientHandler? _handler;

        /// <summary>
        /// Cached object that represents the client for web operations that are calling REST commands.
        /// </summary>
        HttpClient? _client;

        /// <summary>
        /// This request header carries the name of the user to impersonate. Connect adds it and
        /// ClearAuthenticationAndAuthorizationHeaders removes it.
        /// </summary>
        private const string ImpersonateHeaderId = "TM1-Impersonate";
        
        /// <summary>
        /// This request header carries the session context, taken from configuration when the
        /// client is built or set through SetSessionContext.
        /// </summary>
        private const string SessionContextHeaderId = "TM1-SessionContext";
        #endregion

        #region constructors/destructor

        /// <summary>
        /// This constructor is reached only through the public constructor's this() chain, which
        /// sets the configuration and logger.
        /// </summary>
        private RESTConnection()
        {
            
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RESTConnection"/> class.
        /// </summary>
        /// <param name="serverConnectionConfiguration">The server connection configuration.</param>
        /// <param name="logger">Logger.</param>
        public RESTConnection(IServerConnectionConfiguration serverConnectionConfiguration, Microsoft.Extensions.Logging.ILogger logger)
            : this()
        {
            // The logger is assigned first so that a null configuration can be logged before the
            // exception is thrown.
            _logger = logger;
            if (serverConnectionConfiguration == null)
            {
                _logger.LogError("ElneNia.TM1.REST.Server - Server configuration settings may not be null.");
                throw new ArgumentNullException(nameof(serverConnectionConfiguration), "Server configuration must not be null.");
            }
            // The configuration is read-only after construction, so the server URL and client
            // options are fixed for the connection's lifetime.
            _configuration = serverConnectionConfiguration;
        }
        #endregion

        /// <summary>
        /// Resets the connection to the TM1 REST Service.
        /// </summary>
        public void Dispose()
        {
            // Dispose runs under the lock so it cannot interleave with Connect, the probe, or
            // building a client.
            lock (_lock)
            {
                if (_disposed == false)
                {
                    // The raw cached flag is used instead of Connected, so disposing never starts
                    // a probe. A close request is sent only if the last probe saw a session.
                    if (_connected.GetValueOrDefault())
                    {
                        Disconnect();
                    }

                    // Reset(true) disposes the client and handler and forgets the status flags and
                    // authentication options.
                    Reset(true);
                }

                // The flag is set on every call, so later Dispose calls do nothing.
                _disposed = true;
            }
        }

        public string? ExtractAsyncToken(HttpResponseMessage message)
        {
            // This returns the Location header's original string without its first three
            // characters. A null message returns null.
            return message?.Headers.Location.OriginalString.Substring(3);
        }
    }
}
