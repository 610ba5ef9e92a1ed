using System.Net;
using System.Security;

namespace ElneNia.TM1.REST.Server;

/// <summary>
/// Holds every credential kind side by side; which ones get used depends on the authentication mode
/// elsewhere.
/// </summary>
public class ServerCredentials : IServerCredentials
{
    public string UserName { get; set; }

    public SecureString Password { get; private set; }

    public ICredentials NetworkCredentials { get; set; }

    // CAM namespace DefaultNamespace, LDAP, etc
    public string CamNamespace { get; set; }

    public SecureString CamPassport { get; private set; }

    /// <summary>
    /// Secrets come in as plain strings and are kept only in SecureString form. Password, passport
    /// and token can only be set through these methods.
    /// </summary>
    public void SetPassword(string password)
    {
        Password = SecureStringHelper.ConvertToSecureString(password);
    }

    // UseCamPassport
    public void SetCamPassport(string passport)
    {
        CamPassport = SecureStringHelper.ConvertToSecureString(passport);
    }

    // Bearer Token (JWT) authentication
    public SecureString BearerToken { get; private set; }

    /// <summary>
    /// Sets the bearer token used for authentication. Accepts access tokens (AccessToken).
    /// The token is stored securely.
    /// </summary>
    /// <param name="accessToken">The access token string</param>
    public void SetBearerToken(string accessToken)
    {
        BearerToken = SecureStringHelper.ConvertToSecureString(accessToken);
    }

    public bool UseImpersonation { get; set; }

    // the user name for impersonation
    public string ImpersonateAsUser { get; set; }
}
