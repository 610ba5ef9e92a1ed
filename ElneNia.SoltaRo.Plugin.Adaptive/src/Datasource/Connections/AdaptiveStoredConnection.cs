/*
 * Stores the settings and credentials for a Workday Adaptive Planning data source and turns them
 * into an API client. Credentials are persisted only in encrypted form: the plaintext properties
 * decrypt on read, encrypt on write, and are left out of JSON. There is a primary credential set
 * and a writeback set, and after deserialization an empty writeback set is filled from the primary
 * one. Connect validates the credentials, picks a set by connection type, and builds the client
 * with options taken from metadata. TestConnection probes each set in turn.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections
{
    using Toolkit = ElneNia.Utils.Static;
    public class AdaptiveStoredConnection : BaseDatasourceConnection
    {
        /// <summary>
        /// Metadata key names shared with the advanced settings view and Connect, so both read and
        /// write the same entries.
        /// </summary>
        public const string MetadataFreshnessHours = "MetadataFreshnessHours";
        public const string TimeOutInSeconds = "TimeOutInSeconds";
        public const string AllowMultiThreadedSheetProcessing = "AllowMultiThreadedSheetProcessing";

        public static string kProviderType { get { return "Workday Adaptive Planning"; } }

        /// <summary>
        /// Built with nameof, so renaming the class also changes the serialized name.
        /// </summary>
        public override string SerializedName => nameof(AdaptiveStoredConnection);
        public override string ConnectionTypeName => kProviderType;

        [System.ComponentModel.DefaultValue(true)]
        public bool UseCompression { get; set; }

        
        /// <summary>
        /// Only these encrypted forms are serialized; the matching plaintext properties below are
        /// JsonIgnore and are computed from them.
        /// </summary>
        public string EncryptedUserName { get; set; }
        public string EncryptedPassword { get; set; }
        public string EncryptedAuthToken { get; set; }

        [JsonIgnore]
        public string Username
        {
            // Null or empty ciphertext is returned as it is, so Decrypt only ever receives
            // non-empty text.
            get
            {
                if(!string.IsNullOrEmpty(EncryptedUserName))
                {
                    return Toolkit.Security.AesSecurity.Decrypt(this.EncryptedUserName);
                }
                else
                {
                    return EncryptedUserName;
                }
            }
            // Null or empty input is stored as an empty string without encrypting, so setting null
            // and reading back gives an empty string.
            set
            {
                this.EncryptedUserName = string.IsNullOrEmpty(value) ? string.Empty : Toolkit.Security.AesSecurity.Encrypt(value);
            }
        }

        [JsonIgnore]
        public string Password
        {
            get
            {
                if (!string.IsNullOrEmpty(EncryptedPassword))
                {
                    return Toolkit.Security.AesSecurity.Decrypt(this.EncryptedPassword);
                }
                else
                {
                    return EncryptedPassword;
                }
            }
            set
            {
                this.EncryptedPassword = string.IsNullOrEmpty(value) ? string.Empty : Toolkit.Security.AesSecurity.Encrypt(value);
            }
        }

        [JsonIgnore]
        public string AuthToken
        {
            get
            {
                if (!string.IsNullOrEmpty(EncryptedAuthToken))
                {
                    return Toolkit.Security.AesSecurity.Decrypt(this.EncryptedAuthToken);
                }
                else
                {
                    return EncryptedAuthToken;
                }
            }
            set
            {
                this.EncryptedAuthToken = string.IsNullOrEmpty(value) ? string.Empty : Toolkit.Security.AesSecurity.Encrypt(value);
            }
        }

        /// <summary>
        /// A second credential set, used for non-distribution connections only while
        /// UseSeparateWritebackCredentials is true; its plaintext properties follow the same scheme
        /// as the primary set.
        /// </summary>
        public string EncryptedUserNameWriteback { get; set; }
        public string EncryptedPasswordWriteback { get; set; }
        public string EncryptedAuthTokenWriteback { get; set; }

        [JsonIgnore]
        public string UsernameWriteback
        {
            get
            {
                if (!string.IsNullOrEmpty(EncryptedUserNameWriteback))
                {
                    return Toolkit.Security.AesSecurity.Decrypt(this.EncryptedUserNameWriteback);
                }
                else
                {
                    return EncryptedUserNameWriteback;
                }
            }
            set
            {
                this.EncryptedUserNameWriteback = string.IsNullOrEmpty(value) ? string.Empty : Toolkit.Security.AesSecurity.Encrypt(value);
            }
        }

        [JsonIgnore]
        public string PasswordWriteback
        {
            get
            {
                if (!string.IsNullOrEmpty(EncryptedPasswordWriteback))
                {
                    return Toolkit.Security.AesSecurity.Decrypt(this.EncryptedPasswordWriteback);
                }
                else
                {
                    return EncryptedPasswordWriteback;
                }
            }
            set
            {
                this.EncryptedPasswordWriteback = string.IsNullOrEmpty(value) ? string.Empty : Toolkit.Security.AesSecurity.Encrypt(value);
            }
        }

        [JsonIgnore]
        public string AuthTokenWriteback
        {
            get
            {
                if (!string.IsNullOrEmpty(EncryptedAuthTokenWriteback))
                {
                    return Toolkit.Security.AesSecurity.Decrypt(this.EncryptedAuthTokenWriteback);
                }
                else
                {
                    return EncryptedAuthTokenWriteback;
                }
            }
            set
            {
                this.EncryptedAuthTokenWriteback = string.IsNullOrEmpty(value) ? string.Empty : Toolkit.Security.AesSecurity.Encrypt(value);
            }
        }

        /// <summary>
        /// Off by default, so every connection type uses the primary credentials until this is set.
        /// </summary>
        public bool UseSeparateWritebackCredentials { get; set; } = false;

        /// <summary>
        /// A username or an auth token is enough and the password is not checked here; the
        /// writeback set is checked only when separate writeback credentials are on.
        /// </summary>
        public override void CheckThrowValid()
        {
            if(string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(AuthToken))
            {
                throw new Exception("Either a username or a authentication token is required.");
            }
            if (UseSeparateWritebackCredentials && (string.IsNullOrEmpty(UsernameWriteback) && string.IsNullOrEmpty(AuthTokenWriteback)))
            {
                throw new Exception($"Either a username or a authentication token is required for data collection.");
            }
        }

        /// <summary>
        /// When no writeback username was stored, all three primary values are copied into the
        /// writeback set, each decrypted and re-encrypted through the properties. For example, JSON
        /// holding only EncryptedUserName and EncryptedPassword ends up with matching writeback
        /// values. Because only the username is tested, a stored writeback auth token is
        /// overwritten as well.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            if (string.IsNullOrEmpty(UsernameWriteback))
            {
                UsernameWriteback = Username;
                PasswordWriteback = Password;
                AuthTokenWriteback = AuthToken;
            }
        }
        /// <summary>
        /// Needs both a username and a password; an auth token does not count here.
        /// </summary>
        public override bool GetIsValid()
        {
            return (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password));
        }

        /// <summary>
        /// Validation runs first, so an incomplete credential set throws before any client is
        /// built.
        /// </summary>
        public IAdaptiveAPI Connect(ConnectionTypeEnum connectionType, ILogger logger, ICWHarLoggingFactory harLoggingFactory, string versionOverride = null)
        {
            CheckThrowValid();
            // The version segment is appended directly to this value, so a custom ApiAddress needs
            // a trailing slash.
            string baseURL = GetMetadataProperty("ApiAddress", "https://api.adaptiveinsights.com/api/");
            string versionToUse = "v23";
            string deploymentIdentifier = "YOUR-DEPLOYMENT-ID";
            // Distribution always gets the primary set; any other type gets the writeback set only
            // when the flag is true. For example, DataCollection with the flag false uses
            // Username.
            string httpClientUsername = connectionType == ConnectionTypeEnum.Distribution ? Username : UseSeparateWritebackCredentials ? UsernameWriteback : Username;
            string httpClientPassword = connectionType == ConnectionTypeEnum.Distribution ? Password : UseSeparateWritebackCredentials ? PasswordWriteback : Password;
            string httpClientAuthToken = connectionType == ConnectionTypeEnum.Distribution ? AuthToken : UseSeparateWritebackCredentials ? AuthTokenWriteback : AuthToken;
            // A non-null versionOverride replaces the default version segment. When the metadata
            // keys are unset, the timeout defaults to 600 seconds and multi-threaded sheet
            // processing to true.
            return new AdaptiveAPI(baseURL + (versionOverride ?? versionToUse), httpClientUsername, httpClientPassword, httpClientAuthToken, deploymentIdentifier, logger, harLoggingFactory)
            {
                TimeOutInSeconds = GetMetadataProperty(TimeOutInSeconds, 600),
                AllowMultiThreadedSheetProcessing = GetMetadataProperty(AllowMultiThreadedSheetProcessing, true),
            };
        }

        public override string GetShortDescription()
        {
            return $"{kProviderType}: {Username}";
        }

        /// <summary>
        /// Uses a currency export as a probe call for each credential set. The first failure is
        /// wrapped with a message naming the set, so the data collection set is not tried after a
        /// distribution failure.
        /// </summary>
        public override async System.Threading.Tasks.Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
        {
            // This call sits outside the try blocks, so validation errors surface without
            // wrapping.
            CheckThrowValid();
            AdaptiveAPI api;
            try
            {
                // The cast holds because Connect constructs an AdaptiveAPI.
                api = (AdaptiveAPI)this.Connect(ConnectionTypeEnum.Distribution, logger, harLoggingFactory);
                await api.ExportCurrencies(System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to connect using distribution credentials.", ex);
            }

            try
            {
                api = (AdaptiveAPI)this.Connect(ConnectionTypeEnum.DataCollection, logger, harLoggingFactory);
                await api.ExportCurrencies(System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to connect using data collection credentials.", ex);
            }
        }
    }
}
