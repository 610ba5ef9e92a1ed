/*
 * Holds the stored settings of a self-hosted server connection and is marked Obsolete. Port, SSL
 * and integrated login sit beside encrypted credentials that the JsonIgnore properties encrypt on
 * set and decrypt on get through AesSecurity. After deserialization, integrated login is switched
 * on when both namespace and username are blank. Then, if the write-back username is empty, the
 * main credentials, namespace and login mode are copied into the write-back set. Validity needs
 * only an address and system name. TestConnection and CheckThrowValid do no work.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.Utils.Static.Security;
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.ComponentModel;

// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections.Obsolete
{
    [Obsolete]
    public class TM1OnPremStoredConnection : BaseDatasourceConnection
    {
        /// <summary>
        /// This text is also returned as ConnectionTypeName.
        /// </summary>
        public static string kProviderType => "IBM Planning Analytics Self Hosted";

        public override string SerializedName
        {
            get => nameof(TM1OnPremStoredConnection);
        }

        public override string ConnectionTypeName { get => kProviderType; }

        public string Address { get; set; }
        public string System { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }

        /// <summary>
        /// The attribute only annotates the property; a new instance still starts with false unless
        /// a serializer applies the default.
        /// </summary>
        [DefaultValue(true)]
        public bool UseCompression { get; set; }

        public bool UseIntegratedLogin { get; set; }
        public string Namespace { get; set; }
        public string EncryptedUserName { get; set; }
        public string EncryptedPassword { get; set; }

        [JsonIgnore]
        public string Username
        {
            // A null or empty stored value is returned without decryption, and setting null or
            // empty stores empty text.
            get => !string.IsNullOrEmpty(EncryptedUserName) ? AesSecurity.Decrypt(EncryptedUserName) : this.EncryptedUserName;
            set => EncryptedUserName = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        [JsonIgnore]
        public string Password
        {
            get => !string.IsNullOrEmpty(EncryptedPassword) ? AesSecurity.Decrypt(EncryptedPassword) : this.EncryptedPassword;
            set => EncryptedPassword = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        public bool UseIntegratedLoginWriteback { get; set; }
        public string NamespaceWriteback { get; set; }
        public string EncryptedUserNameWriteback { get; set; }
        public string EncryptedPasswordWriteback { get; set; }

        [JsonIgnore]
        public string UsernameWriteback
        {
            get => !string.IsNullOrEmpty(EncryptedUserNameWriteback) ? AesSecurity.Decrypt(EncryptedUserNameWriteback) : this.EncryptedUserNameWriteback;
            set => EncryptedUserNameWriteback = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        [JsonIgnore]
        public string PasswordWriteback
        {
            get => !string.IsNullOrEmpty(EncryptedPasswordWriteback) ? AesSecurity.Decrypt(EncryptedPasswordWriteback) : this.EncryptedPasswordWriteback;
            set => EncryptedPasswordWriteback = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        public bool UseSeparateWritebackCredentials { get; set; }

        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            // Integrated login is turned on only when both namespace and username are null, empty
            // or whitespace and it was off. It runs before the write-back copy so the copied login
            // mode already reflects this change.
            if (!UseIntegratedLogin && string.IsNullOrWhiteSpace(Namespace) && string.IsNullOrWhiteSpace(Username))
            {
                UseIntegratedLogin = true;
            }
            // Copying through the plain-text setters re-encrypts the decrypted main credentials
            // into the write-back fields. A non-empty write-back username leaves the whole
            // write-back set as stored.
            if (string.IsNullOrEmpty(UsernameWriteback))
            {
                UsernameWriteback = Username;
                PasswordWriteback = Password;
                NamespaceWriteback = Namespace;
                UseIntegratedLoginWriteback = UseIntegratedLogin;
            }
        }

        /// <summary>
        /// Unlike the cloud connection, no username is required, which allows integrated login
        /// without credentials.
        /// </summary>
        public override bool GetIsValid() =>
            !string.IsNullOrEmpty(Address) && !string.IsNullOrEmpty(System);
        public override string GetShortDescription()
        {

            // With no username the suffix reads " -  No Credentials". For example, System "Sales",
            // Address "srv", Port 8010 and no username give "Local - Sales on srv:8010 -  No
            // Credentials".
            var end =
                string.IsNullOrEmpty(Username) ? " -  No Credentials" : " as " + Username;

            return $"Local - {System} on {Address}:{Port}{end}";
        }

        public override Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
        {
            // Returns an already completed task without contacting any server.
            return Task.CompletedTask;
        }

        public override void CheckThrowValid()
        {
        }

    }
}
