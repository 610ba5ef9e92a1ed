/*
 * Describes the login details for a server: user name and password, network credentials, CAM
 * namespace and passport, bearer token, and whether to impersonate another user.
 */
using System.Net;
using System.Security;

namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The credentials used to log in to a server.
/// </summary>
public interface IServerCredentials
{
    string UserName { get; set; }
    /// <summary>
    /// This has no setter, so the value is supplied through SetPassword.
    /// </summary>
    SecureString Password { get; }
    ICredentials NetworkCredentials { get; set; }
    string CamNamespace { get; set; }
    SecureString CamPassport { get; }
    SecureString BearerToken { get; }
    void SetPassword(string password);
    void SetCamPassport(string passport);
    void SetBearerToken(string accessToken);
    bool UseImpersonation { get; set; }
    string ImpersonateAsUser { get; set; }
}
