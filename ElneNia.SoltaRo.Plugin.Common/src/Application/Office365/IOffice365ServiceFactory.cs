/*
 * Async OAuth2 login and token access, per name.
 */
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Office365
{
    public interface IOffice365ServiceFactory
    {
        Task<Oauth2Token> GetToken(string name);
        void ClearToken(string name);
        /// <summary>
        /// The name comes first here but second in GetLoginURL, so positional arguments must not be
        /// copied between the two calls.
        /// </summary>
        Task ProcessLoginCallback(string name, string redirectUrl, string queryString);
        Task<string> GetLoginURL(string redirectUrl, string name);
        GraphAuthSettings GetOAuth2Settings();
    }
}
