/*
 * Read-only OAuth settings for Office 365; the only way this contract changes them is the redirect
 * base, through UpdateBaseRedirectUrl.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Office365;

public interface IOffice365OAuthSettings
{
    string RedirectURL { get; }
    string Office365Scopes { get; }
    string ClientSecret { get; }
    string ClientId { get; }
    string Authority { get; }

    void UpdateBaseRedirectUrl(string baseRedirectUrl);
}
