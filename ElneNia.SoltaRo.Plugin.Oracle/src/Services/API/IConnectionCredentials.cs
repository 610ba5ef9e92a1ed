/*
 * Describes the credentials for a connection: a user name, network credentials, and a password
 * held as a SecureString that can only be set through SetPassword.
 */
using System.Net;
using System.Security;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API
{
    public interface IConnectionCredentials
    {
        string UserName { get; set; }
        SecureString Password { get; }
        ICredentials NetworkCredentials { get; set; }
        void SetPassword(string password);
    }
}
