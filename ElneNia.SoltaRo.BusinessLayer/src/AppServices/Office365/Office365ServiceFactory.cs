/*
 * Creates and caches one Office 365 OAuth service per name and moves tokens between those services
 * and the OAuth repository. Only "smtp" and "graph" are accepted, compared case-insensitively, and
 * each instance is built from the stored Graph auth settings on first use. GetLoginURL clears the
 * stored token and instance, ProcessLoginCallback exchanges the callback query for a token and
 * stores it, and GetToken later validates it through the instance, saving it back when the access
 * token changes. The static UpgradeAuthSettings moves client credentials and the SharePoint token
 * from distributor settings into the Graph settings.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Office365
{
	public class Office365ServiceFactory : IOffice365ServiceFactory
	{
        /// <summary>
        /// Does anything only while the Graph settings have no client id. The email distributor's
        /// credentials take priority over SharePoint's, and SecretNew is used over Secret when set;
        /// for example, an empty email ClientId and a SharePoint ClientId of "x" copies
        /// SharePoint's values.
        /// </summary>
        public static void UpgradeAuthSettings(IDistributorRepositoryService distributorService, IOffice365OAuthRepositoryService office365AuthRepositoryService)
		{
            if (String.IsNullOrEmpty(office365AuthRepositoryService.GetGraphAuthSettings().ClientId))
			{
                string clientId = null,tenantId = null,secret = null;
                //from email distributor
				var emailSettings = distributorService.GetDistributorSettings<EmailDistributorSettings>();
                var sharepointSettings = distributorService.GetDistributorSettings<SharePointDistributorSettings>();
				if (!String.IsNullOrEmpty(emailSettings.ClientId))
				{
					clientId = emailSettings.ClientId;
					tenantId = emailSettings.TenantId;
					secret = String.IsNullOrEmpty(emailSettings.SecretNew) ? emailSettings.Secret : emailSettings.SecretNew;
                }
                else if (!String.IsNullOrEmpty(sharepointSettings.ClientId))
				{
					clientId = sharepointSettings.ClientId;
					tenantId = sharepointSettings.TenantId;
					secret = String.IsNullOrEmpty(sharepointSettings.SecretNew) ? sharepointSettings.Secret : sharepointSettings.SecretNew;
				}
				// Both distributors have their client id, tenant id and SecretNew blanked and
				// saved, whichever one supplied the values; Secret itself is left as it is.
				emailSettings.ClientId = String.Empty;
				emailSettings.TenantId = String.Empty;
				emailSettings.SecretNew = String.Empty;
                distributorService.SetDistributorSettings(emailSettings);
				sharepointSettings.ClientId = String.Empty;
				sharepointSettings.TenantId = String.Empty;
                sharepointSettings.SecretNew = String.Empty;
                distributorService.SetDistributorSettings(sharepointSettings);
                // Graph settings are written only when a client id was found; otherwise the check
                // at the top still passes and the method repeats on later calls.
                if (!String.IsNullOrEmpty(clientId))
				{
                    office365AuthRepositoryService.SetGraphAuthSettings(new GraphAuthSettings()
                    {
                        ClientId = clientId,
                        TenantId = tenantId,
                        ClientSecret = secret
                    });
                }
                //move token 
                if (office365AuthRepositoryService.TokenExists("sharepoint"))
				{
                    // The stored "sharepoint" token is copied under the "graph" name; the
                    // "sharepoint" entry is not removed.
                    var token = office365AuthRepositoryService.GetToken("sharepoint");
                    office365AuthRepositoryService.UpdateToken("graph", token);
                }
            }
        }
        private readonly IOffice365OAuthRepositoryService _office365OAuthRepositoryService;
        private readonly ILogger _logger;
        public Office365ServiceFactory(IOffice365OAuthRepositoryService office365OAuthRepositoryService, ILogger<IOffice365ServiceFactory> logger = null) : base()
        {
            this._office365OAuthRepositoryService = office365OAuthRepositoryService;
            this._logger = LogUtils.GetLoggerOrDefault(logger);
            this._logger.LogConstruction(this);
        }
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are the names exactly as passed, so "SMTP" and "smtp" get separate instances, even
        /// though GetInstance compares lowercased names.
        /// </summary>
        private readonly Dictionary<string, IOffice365Service> _instances = new Dictionary<string, IOffice365Service>();

        public async Task<Oauth2Token> GetToken(string name)
        {
            _logger.LogCall(this, null, "GetToken");
            var token = _office365OAuthRepositoryService.GetToken(name);

            // Throws when no token is stored for the name, for example before ProcessLoginCallback
            // has run or after ClearToken.
            if (token == null)
            {
                throw new Exception("Missing Office365 Authentication Token");
            }
            // GetValidToken may return a refreshed token; it is saved only when AccessTokenNew
            // differs, so an unchanged token causes no repository write.
            var newToken = await GetInstance(name).GetValidToken(token);
            if (newToken.AccessTokenNew != token.AccessTokenNew)
            {
                UpdateToken(name, newToken);
            }
            return newToken;

        }
        public void ClearToken(string name)
        {
            _logger.LogCall(this, null, "ClearToken");
            if (_instances.ContainsKey(name))
            {
                // Dropping the instance makes the next GetInstance rebuild it from the current
                // Graph settings.
                _instances.Remove(name);
            }
            _office365OAuthRepositoryService.ClearToken(name);
        }
        public async Task ProcessLoginCallback(string name, string redirectUrl, string queryString)
        {
            _logger.LogCall(this, null, "ProcessLoginCallback");
            // Passing redirectUrl makes GetInstance apply it as the base redirect URL before the
            // callback is processed.
            var token = await GetInstance(name, redirectUrl).LoginCallback(queryString);
            UpdateToken(name, token);
        }
        public async Task<string> GetLoginURL(string redirectUrl, string name)
        {
            _logger.LogCall(this, null, "GetLoginURL");
            // Clearing first removes the old token and instance, so the login starts from freshly
            // read settings.
            ClearToken(name);
            // A trailing slash is trimmed before the URL becomes the base redirect, so "…/app/"
            // becomes "…/app".
            return await GetInstance(name, redirectUrl.TrimEnd('/')).GetLoginURL(name);
        }
        private IOffice365Service GetInstance(string name, string baseRedirectUrl = null)
        {
            lock (_lock)
            {
                if (!_instances.ContainsKey(name))
                {
                    // Settings are read only when an instance is created; later changes are not
                    // picked up until ClearToken removes that instance.
                    var settings = _office365OAuthRepositoryService.GetGraphAuthSettings();
                    if (name.ToLower() == "smtp")
                    {
                        _instances[name] = new Office365Service(new Office365SMTPAuthSettings(settings, baseRedirectUrl), _logger);

                    }
                    else if (name.ToLower() == "graph")
                    {
                        _instances[name] = new Office365Service(new Office365GraphAuthSettings(settings, baseRedirectUrl), _logger);

                    }
                    else
                    {
                        throw new Exception("Invalid service '" + name + "'");
                    }
                }
                var instance = _instances[name];
                // An existing instance takes any non-empty base redirect URL passed in; calls
                // without one keep the previous value.
                if (!String.IsNullOrEmpty(baseRedirectUrl))
                {
                    instance.UpdateBaseRedirectUrl(baseRedirectUrl);
                }
                return instance;
            }
        }
        private void UpdateToken(string name, Oauth2Token token)
        {
            _logger.LogCall(this, null, "UpdateToken");
            _office365OAuthRepositoryService.UpdateToken(name, token);

        }
        public GraphAuthSettings GetOAuth2Settings()
        {
            return _office365OAuthRepositoryService.GetGraphAuthSettings();
        }

    }
}
