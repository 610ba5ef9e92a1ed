/*
 * Holds the stored settings of a cloud server connection and is marked Obsolete. Credentials are
 * serialized only in encrypted form. The JsonIgnore Username, Password and write-back counterparts
 * encrypt on set and decrypt on get through AesSecurity. After deserialization, an empty
 * write-back username causes the main credentials and namespace to be copied into the write-back
 * set. Validity needs a username, address and system name. TestConnection and CheckThrowValid do
 * no work.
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
    public class TM1CloudStoredConnection : BaseDatasourceConnection
    {
        /// <summary>
        /// This text is also returned as ConnectionTypeName.
        /// </summary>
        public static string kProviderType => "IBM Planning Analytics Cloud";

        public override string SerializedName
        {
            // The class name itself is reported as the serialized type name.
            get => nameof(TM1CloudStoredConnection);
        }

        public override string ConnectionTypeName { get => kProviderType; }

        public string Address { get; set; }
        public string System { get; set; }

        /// <summary>
        /// The attribute only annotates the property; a new instance still starts with false unless
        /// a serializer applies the default.
        /// </summary>
        [DefaultValue(true)]
        public bool UseCompression { get; set; }
        public string Namespace { get; set; }
        public string EncryptedUserName { get; set; }
        public string EncryptedPassword { get; set; }

        [JsonIgnore]
        public string Username
        {
            // A null or empty stored value is returned as it is, with no decryption, while the
            // setter stores empty text for null or empty input, so a cleared username reads back
            // as empty text.
            get => !string.IsNullOrEmpty(EncryptedUserName) ? AesSecurity.Decrypt(EncryptedUserName) : this.EncryptedUserName;
            set => EncryptedUserName = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

        [JsonIgnore]
        public string Password
        {
            get => !string.IsNullOrEmpty(EncryptedPassword) ? AesSecurity.Decrypt(EncryptedPassword) : this.EncryptedPassword;
            set => EncryptedPassword = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value);
        }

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
            // Copying runs through the plain-text setters, so the decrypted main credentials are
            // re-encrypted into the write-back fields. Existing write-back credentials are left
            // untouched.
            if (string.IsNullOrEmpty(UsernameWriteback))
            {
                UsernameWriteback = Username;
                PasswordWriteback = Password;
                NamespaceWriteback = Namespace;
            }

        }


        /// <summary>
        /// The password is not part of validity, so a connection with a username but no password
        /// still counts as valid.
        /// </summary>
        public override bool GetIsValid() => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Address) && !string.IsNullOrEmpty(System);

        public override string GetShortDescription()
        {
            var host = Address;
            // The host is the text before the first dot: Address "srv.region" gives "srv", and an
            // address with no dot is used whole.
            var dot = Address.IndexOf(".", StringComparison.Ordinal);

            if (dot >= 0)
            {
                host = Address.Substring(0, dot);
            }

            return $"IBM Cloud - {System} on {host} as {Username}";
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
