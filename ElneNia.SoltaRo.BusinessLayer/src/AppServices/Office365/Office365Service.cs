/*
 * Signs a connection in to the Microsoft identity platform with the authorization-code flow and
 * PKCE. GetLoginURL makes a fresh code verifier, keeps it on the instance and puts its SHA-256
 * challenge in the sign-in URL. LoginCallback later sends that same verifier with the returned
 * code, so both calls must reach the same instance, in that order. The code exchange and
 * GetValidToken's refresh both go through RequestToken, which adds the client credentials and
 * scopes, posts to the token endpoint and turns the JSON reply into an Oauth2Token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Office365
{
    /// <summary>
    /// OAuth2 authorization-code sign-in (with PKCE) against the Microsoft identity platform for
    /// one connection: the login URL, the token from the callback's code, and a refreshed token
    /// when the stored one is about to expire.
    /// </summary>
    public class Office365Service : IOffice365Service
    {
        /// <summary>
        /// One client is shared by every instance, so token requests reuse its connections.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        /// <summary>
        /// The Microsoft sign-in address the connections' authorities stand under; the start may
        /// point it elsewhere.
        /// </summary>
        public static string LoginBaseUrl { get; set; } = "https://login.microsoftonline.com";

        private readonly IOffice365OAuthSettings _settings;
        private readonly ILogger _logger;
        /// <summary>
        /// Each GetLoginURL call sets this and LoginCallback reads it; a later GetLoginURL on the
        /// same instance replaces it.
        /// </summary>
        private string _codeVerifier;

        public Office365Service(IOffice365OAuthSettings settings, ILogger logger)
        {
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Expects the authority to end in "/v2.0": the last five characters are cut off and
        /// "/oauth2/v2.0/" is appended, so ".../common/v2.0" becomes ".../common/oauth2/v2.0/". An
        /// authority shorter than five characters makes Substring throw.
        /// </summary>
        private string OAuthEndpoint => _settings.Authority.Substring(0, _settings.Authority.Length - "/v2.0".Length) + "/oauth2/v2.0/";

        public Task<string> GetLoginURL(string name)
        {
            _codeVerifier = RandomGenerator.GenerateRandomString(64);
            // The S256 challenge is the verifier's SHA-256 in base64url without padding: '=' is
            // trimmed, '+' becomes '-' and '/' becomes '_'.
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(_codeVerifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The name goes out as the state parameter, which comes back on the callback query.
            var url = OAuthEndpoint + "authorize" +
                      "?client_id=" + Uri.EscapeDataString(_settings.ClientId ?? string.Empty) +
                      "&response_type=code" +
                      "&redirect_uri=" + Uri.EscapeDataString(_settings.RedirectURL) +
                      "&response_mode=query" +
                      "&scope=" + Uri.EscapeDataString(_settings.Office365Scopes) +
                      "&state=" + Uri.EscapeDataString(name) +
                      "&code_challenge=" + challenge +
                      "&code_challenge_method=S256";
            return Task.FromResult(url);
        }

        public async Task<Oauth2Token> LoginCallback(string queryString)
        {
            var query = HttpUtility.ParseQueryString(queryString);
            // An error in the callback query ends the sign-in before any token request is made.
            if (!string.IsNullOrEmpty(query["error"]))
            {
                throw new Exception($"Office 365 sign-in failed: {query["error"]} {query["error_description"]}");
            }

            return await RequestToken(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = query["code"],
                ["redirect_uri"] = _settings.RedirectURL,
                ["code_verifier"] = _codeVerifier
            });
        }

        /// <summary>
        /// The token as it is while it is good for another five minutes; otherwise a new one from
        /// its refresh token.
        /// </summary>
        public async Task<Oauth2Token> GetValidToken(Oauth2Token authToken)
        {
            // Refreshes while five minutes are still left: at 12:00, a token expiring at 12:04 is
            // renewed and one expiring at 12:06 is returned as is.
            if (authToken.ExpiresOnUtc > DateTime.UtcNow.AddMinutes(5))
            {
                return authToken;
            }

            return await RequestToken(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = authToken.RefreshToken
            });
        }

        public void UpdateBaseRedirectUrl(string baseRedirectUrl)
        {
            _settings.UpdateBaseRedirectUrl(baseRedirectUrl);
        }

        private async Task<Oauth2Token> RequestToken(Dictionary<string, string> form)
        {
            form["client_id"] = _settings.ClientId;
            form["client_secret"] = _settings.ClientSecret;
            form["scope"] = _settings.Office365Scopes;

            using var response = await HttpClient.PostAsync(OAuthEndpoint + "token", new FormUrlEncodedContent(form));
            var body = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status check so the error fields can go into the
            // exception; a body that is not JSON throws here instead.
            var json = JObject.Parse(body);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogError("Office 365 token request failed: {error}", body);
                throw new Exception($"Office 365 token request failed: {json["error"]} {json["error_description"]}");
            }

            // A reply without a new refresh token keeps the one sent in a refresh request; after a
            // code exchange the form has none, so it stays null. Expiry counts from when the reply
            // arrives, and a missing expires_in gives the current time, so the next GetValidToken
            // refreshes.
            return new Oauth2Token
            {
                AccessTokenNew = json["access_token"]?.ToString(),
                RefreshToken = json["refresh_token"]?.ToString() ?? form.GetValueOrDefault("refresh_token"),
                ExpiresOnUtc = DateTime.UtcNow.AddSeconds(json["expires_in"]?.ToObject<int>() ?? 0),
                Scope = json["scope"]?.ToString()
            };
        }
    }
}
