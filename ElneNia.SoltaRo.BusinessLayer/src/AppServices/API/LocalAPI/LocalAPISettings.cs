/*
 * Stores the local API's enabled flag and access token, keeping the token in EncryptedAccessToken;
 * AccessTokenNew is the plaintext view that decrypts on get, encrypts on set, and is left out of
 * JSON.
 */
using ElneNia.Utils.Static.Security;
using System;
using System.Runtime.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI
{
    public class LocalAPISettings : ISerializableType
    {
        public string SerializedName => "LocalAPISettings";
        public bool Enabled { get; set; }
        public string EncryptedAccessToken { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonIgnore]
        public string AccessTokenNew
        {
            get => !String.IsNullOrEmpty(EncryptedAccessToken) ? AesSecurity.Decrypt(EncryptedAccessToken) : EncryptedAccessToken;
            set => EncryptedAccessToken = String.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        [System.Obsolete] 
        [Newtonsoft.Json.JsonProperty]
        public string AccessToken { get; set; } = string.Empty;

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // An existing encrypted token wins, and a plaintext token from older settings is
            // encrypted only when none exists. The plaintext field is then cleared in every case.
            if(String.IsNullOrEmpty(EncryptedAccessToken) && !String.IsNullOrEmpty(AccessToken)) {
                AccessTokenNew = AccessToken;
            }
            AccessToken = string.Empty;
        }
    }
}
