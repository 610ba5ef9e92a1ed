namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The authentication options supported by a server.
/// </summary>
public interface IServerAuthentication
{
    /// <summary>
    ///     Gets the authentication mode(s) of the server.
    /// </summary>
    ServerAuthenticationMode AuthenticationMode { get; }

    /// <summary>
    ///     Gets the Cognos gateway URL used for CAM authentication.
    /// </summary>
    string CognosGatewayUrl { get; }

    /// <summary>
    ///     Gets the Cognos namespace used for CAM authentication.
    /// </summary>
    string CognosNamespace { get; }
}
