using ElneNia.SoltaRo.Plugin.Common.Application.Office365;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Office365
{
    /// <summary>
    /// Sign-in settings of the Microsoft Graph connection (SharePoint and Graph mail): the app's
    /// client with the Graph scopes, returning to the Graph token route.
    /// </summary>
    public class Office365GraphAuthSettings : IOffice365OAuthSettings
    {
        private readonly GraphAuthSettings _oAuth2Settings;
        private string _redirectUrlBase;

        public Office365GraphAuthSettings(GraphAuthSettings oAuth2Settings, string redirectUrlBase)
        {
            _oAuth2Settings = oAuth2Settings;
            _redirectUrlBase = redirectUrlBase;
        }

        public string RedirectURL => _redirectUrlBase + "/server/v0/get-office365-graph-token";
        public string Office365Scopes => _oAuth2Settings.GraphScopes;

        public string ClientSecret => _oAuth2Settings.ClientSecret;

        public string ClientId => _oAuth2Settings.ClientId;

        public string Authority => Office365Service.LoginBaseUrl.TrimEnd('/') + "/" + _oAuth2Settings.TenantId + "/v2.0";

        public void UpdateBaseRedirectUrl(string baseRedirectUrl)
        {
            this._redirectUrlBase = baseRedirectUrl;
        }
    }
}
