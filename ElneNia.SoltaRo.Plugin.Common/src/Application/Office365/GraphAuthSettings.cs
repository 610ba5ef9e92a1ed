/*
 * Holds app credentials and space-separated OAuth scope lists for Microsoft sign-in. The client
 * secret is kept only in encrypted form: ClientSecret is a JSON-ignored view that encrypts on
 * write and decrypts on read, while EncryptedClientSecret is the value that gets serialized.
 */
using Newtonsoft.Json;
using ElneNia.Utils.Static.Security;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Office365
{
    public class GraphAuthSettings
    {
        public string ClientId { get; set; }

        public string TenantId { get; set; }

        [JsonIgnore]
        public string ClientSecret
        {
            // Decrypts only when something is stored; an empty or null stored value is returned as
            // it is.
            get => !string.IsNullOrEmpty(EncryptedClientSecret) ? AesSecurity.Decrypt(EncryptedClientSecret) : EncryptedClientSecret;
            // Null or empty input is stored as string.Empty rather than encrypted, so reading it
            // back yields an empty string.
            set => EncryptedClientSecret = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        /// <summary>
        /// Office 365 mail-protocol scopes (IMAP, POP, SMTP); openid and offline_access ask for an
        /// ID token and a refresh token.
        /// </summary>
        public string Office365Scopes { get; set; } = "openid offline_access " +
                                        "https://outlook.office.com/IMAP.AccessAsUser.All " +
                                        "https://outlook.office.com/POP.AccessAsUser.All " +
                                        "https://outlook.office.com/SMTP.Send";

        /// <summary>
        /// Scopes for the Microsoft Graph API, as one space-separated string.
        /// </summary>
        public string GraphScopes { get; set; } = "openid offline_access " +
                                        "https://graph.microsoft.com/User.Read " +
                                        "https://graph.microsoft.com/User.ReadBasic.All " +
                                        "https://graph.microsoft.com/Team.ReadBasic.All " +
                                        "https://graph.microsoft.com/Channel.ReadBasic.All " +
                                        "https://graph.microsoft.com/ChannelMessage.Send " +
                                        "https://graph.microsoft.com/Chat.Create  " + 
                                        "https://graph.microsoft.com/Chat.ReadWrite  "+
                                        "https://graph.microsoft.com/Sites.Read.All " +
                                        "https://graph.microsoft.com/Sites.ReadWrite.All " +
                                        "https://graph.microsoft.com/Mail.Send " +
                                        "https://graph.microsoft.com/Mail.Read " +
                                        "https://graph.microsoft.com/Mail.ReadWrite " +
                                        "https://graph.microsoft.com/Files.ReadWrite.All ";

        /// <summary>
        /// Defaults to empty, so ClientSecret reads as empty until a secret is set.
        /// </summary>
        public string EncryptedClientSecret { get; set; } = string.Empty;
    }
}
