namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     Levels of checks we can against a server prior to calling against the REST API.  All values are cumulative,
///     and intended to provide discrete
///     validation of connection status, authentication status, etc.
/// </summary>
internal enum RESTCallPreflightCheckLevel
{
    /// <summary>
    ///     Do not perform any connection prior to running the HTTP request
    /// </summary>
    None = 0,

    /// <summary>
    ///     Check that only the network transport is connected via HTTP Get message.
    ///     This does not check authentication, so any 2xx series HTTP response will meet the pass criteria for
    ///     this check.
    ///     Any non-2xx series response (i.e. 3xx, 4xx, 5xx) will result in a
    ///     RemoteClient Exception being thrown.
    /// </summary>
    CheckConnectionOnly = 1,

    /// <summary>
    ///     Check that both transport (via HTTP GET message) is connected, and that we are correctly logged into a session.
    ///     This requires that a valid session was created, including authentication against the TM1 Server.
    ///     Any non-2xx series response (i.e. 3xx, 4xx, 5xx) will result in a
    ///     RemoteClient Exception being thrown.
    /// </summary>
    CheckConnectionAndAuth = 2
}
