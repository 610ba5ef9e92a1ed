/*
 * Keeps one access token in the local API settings and checks incoming tokens against it. Every
 * read goes through GetAccessToken, which creates and saves a token on first use, so TokenMatches
 * never compares against an unset stored token. SetAccessToken and Reset overwrite the saved
 * value, and CheckToken turns a failed match into an exception.
 */
using System;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.AccessToken
{
    public class AccessTokenService : IAccessTokenService
    {
        private readonly ILogger _logger;

        private readonly ILocalAPIRepositoryService _localAPIRepositoryService;

        public AccessTokenService(ILocalAPIRepositoryService localAPIRepositoryService,[CanBeNull] ILogger<IAccessTokenService> logger = null)
        {
            _logger = logger.GetLoggerOrDefault();
            _localAPIRepositoryService = localAPIRepositoryService;
            _logger.LogConstruction(this);
        }

        public string GetAccessToken()
        {
            _logger.LogCall(this);

            var settings = _localAPIRepositoryService.GetSettings();
            if (string.IsNullOrEmpty(settings.AccessTokenNew))
            {
                // A Guid string has 36 characters with four hyphens; removing them leaves 32 hex
                // digits, and the first 15 become the token, the same length passed to Truncate in
                // Reset.
                settings.AccessTokenNew = Guid.NewGuid().ToString().Replace("-", "")[..15];
                // Saved at once so later calls return this same token instead of generating
                // another one.
                _localAPIRepositoryService.SetSettings(settings);
            }
            
            return settings.AccessTokenNew;
        }

        public void SetAccessToken(string value)
        {
            _logger.LogCall(this);

            var settings = _localAPIRepositoryService.GetSettings();
            settings.AccessTokenNew = value;
            _localAPIRepositoryService.SetSettings(settings);
        }

        public void Reset()
        {
            _logger.LogCall(this);

            SetAccessToken(Utility.CreateId().Truncate(15));
        }

        public void CheckToken(string token)
        {
            _logger.LogCall(this);

            if (!TokenMatches(token))
            {
                throw new Exception("Invalid Access Token");
            }
        }

        public bool TokenMatches(string token)
        {
            _logger.LogCall(this);

            // A null or empty token throws rather than returning false, so callers get a distinct
            // "Missing" error apart from CheckToken's "Invalid" one.
            if (string.IsNullOrEmpty(token))
            {
                throw new Exception("Missing Access Token");
            }

            var settings = GetAccessToken();
            // The comparison ignores case, so a stored abc123 matches ABC123.
            return !string.IsNullOrWhiteSpace(settings) && token.ToLower() == settings.ToLower();
        }
    }
}
