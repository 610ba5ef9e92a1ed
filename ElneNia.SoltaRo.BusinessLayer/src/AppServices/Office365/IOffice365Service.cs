/*
 * Office 365 OAuth flow: build a login URL, turn the callback query string into an Oauth2Token,
 * and get a valid token from an existing one.
 */
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Office365;

public interface IOffice365Service
{
    Task<string> GetLoginURL(string name);
    Task<Oauth2Token> LoginCallback(string queryString);
    Task<Oauth2Token> GetValidToken(Oauth2Token authToken);
    void UpdateBaseRedirectUrl(string baseRedirectUrl);
}
