/*
 * Holds the cloud connector settings and keeps the API key only in encrypted form, moving a stored
 * plain key into that form when the settings are loaded.
 */
using ElneNia.Utils.Static.Security;
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.Cloud
{
    public class CloudConnectorSettings : ISerializableType
    {
        public string SerializedName => "CloudConnectorSettings";

        public bool Enabled { get; set; }

        [Obsolete] [JsonProperty] public string ApiKey { get; set; } = string.Empty;

        public string EncryptedApiKey { get; set; } = string.Empty;

        /// <summary>
        /// Ignored by JSON, so only EncryptedApiKey persists; an empty value is stored and read
        /// back as empty without calling AesSecurity.
        /// </summary>
        [JsonIgnore]
        public string ApiKeyNew
        {
            get
            {
                if (!string.IsNullOrEmpty(EncryptedApiKey))
                {
                    return AesSecurity.Decrypt(EncryptedApiKey);
                }
                return EncryptedApiKey;
            }
            set => EncryptedApiKey = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // Migrates the key only when no encrypted key exists yet; ApiKey is then blanked in
            // every case so the plain value is not written again.
            if (string.IsNullOrEmpty(this.EncryptedApiKey) && !string.IsNullOrEmpty(this.ApiKey))
            {
                this.ApiKeyNew = this.ApiKey;
            }
            this.ApiKey = string.Empty;
        }
    }
}
