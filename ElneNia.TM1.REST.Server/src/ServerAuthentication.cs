/*
 * Holds the authentication mode for a connection, Native when none is given, plus a gateway URL
 * and namespace that only the CAM constructor sets.
 */
namespace ElneNia.TM1.REST.Server;

public class ServerAuthentication : IServerAuthentication
{
    private ServerAuthenticationMode defaultAuthenticationType = ServerAuthenticationMode.Native;

    public ServerAuthentication()
    {
        AuthenticationMode = defaultAuthenticationType;
    }

    public ServerAuthentication(ServerAuthenticationMode authenticationOptions)
    {
        AuthenticationMode = authenticationOptions;
    }

    /// <summary>
    /// Chains to the mode constructor with Cam before setting gateway and namespace; the other
    /// constructors leave both null.
    /// </summary>
    public ServerAuthentication(string camGateway, string camNamespace) : this(ServerAuthenticationMode.Cam)
    {
        CognosGatewayUrl = camGateway;
        CognosNamespace = camNamespace;
    }

    public ServerAuthenticationMode AuthenticationMode { get; }

    public string CognosGatewayUrl { get; }

    public string CognosNamespace { get; }
}
