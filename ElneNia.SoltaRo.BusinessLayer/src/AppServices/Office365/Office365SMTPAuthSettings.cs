/*
 * Exposes stored Graph OAuth settings through IOffice365OAuthSettings for Office 365 SMTP sign-in,
 * passing client id, secret and scopes through unchanged, building the authority from the login
 * base and tenant, and deriving the redirect URL from a base that can be swapped later.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Office365
{
    public class Office365SMTPAuthSettings : IOffice365OAuthSettings
    {
        private readonly GraphAuthSettings _oAuth2Settings;
        private string _redirectUrlBase;

        public Office365SMTPAuthSettings(GraphAuthSettings oAuth2Settings, string redirectUrlBase) : base()
        {
            _oAuth2Settings = oAuth2Settings;
            _redirectUrlBase = redirectUrlBase;
        }

        /// <summary>
        /// Expects a base without a trailing slash. A null base yields only the path.
        /// </summary>
        public string RedirectURL => _redirectUrlBase + "/server/v0/get-office365-smtp-token";
        public string Office365Scopes => _oAuth2Settings.Office365Scopes;

        public string ClientSecret => _oAuth2Settings.ClientSecret;

        public string ClientId => _oAuth2Settings.ClientId;

        /// <summary>
        /// Trailing slashes on the login base are trimmed, so exactly one slash precedes the tenant
        /// id.
        /// </summary>
        public string Authority => Office365Service.LoginBaseUrl.TrimEnd('/') + "/" + _oAuth2Settings.TenantId + "/v2.0";

        /// <summary>
        /// Takes effect on the next RedirectURL read.
        /// </summary>
        public void UpdateBaseRedirectUrl(string baseRedirectUrl)
        {
            this._redirectUrlBase = baseRedirectUrl;
        }

    }
}
