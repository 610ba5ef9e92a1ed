/*
 * Keeps an OAuth2 access token and refresh token with only their encrypted forms stored in
 * properties that get serialized. The JsonIgnore properties encrypt on set and decrypt on get
 * through AesSecurity.
 */
using Newtonsoft.Json;
using ElneNia.Utils.Static.Security;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Office365
{
    /// <summary>
    /// An OAuth2 token of a Microsoft 365 sign-in, stored per name. Only the encrypted values are
    /// serialized, as in GraphAuthSettings.
    /// </summary>
    public class Oauth2Token
    {
        public string EncryptedAccessToken { get; set; } = string.Empty;
        public string EncryptedRefreshToken { get; set; } = string.Empty;
        public DateTime ExpiresOnUtc { get; set; }
        public string Scope { get; set; }

        [JsonIgnore]
        public string AccessTokenNew
        {
            // A null or empty stored value is returned unchanged without decrypting; setting null
            // or empty stores string.Empty, so reading it back gives empty and not null.
            get => !string.IsNullOrEmpty(EncryptedAccessToken) ? AesSecurity.Decrypt(EncryptedAccessToken) : EncryptedAccessToken;
            set => EncryptedAccessToken = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        [JsonIgnore]
        public string RefreshToken
        {
            get => !string.IsNullOrEmpty(EncryptedRefreshToken) ? AesSecurity.Decrypt(EncryptedRefreshToken) : EncryptedRefreshToken;
            set => EncryptedRefreshToken = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }
    }
}
