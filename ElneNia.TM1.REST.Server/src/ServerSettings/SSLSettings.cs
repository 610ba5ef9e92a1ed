using ElneNia.TM1.REST.Server.Enums;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// Only servers at or after this version expose this group; no end version is given.
    /// </summary>
    [SupportedVersionSpan(Start = "11.0.00000.918")]
    public class SSLSettings
    {
        #region CTOR
        /// <summary>
        /// These defaults repeat those in ServerSettingsDefaults instead of reading them, so both
        /// places must be edited together.
        /// </summary>
        public SSLSettings()
        {
            this.Enable = true;
            this.FIPSOperationMode = FIPSOperationMode.FIPS140Level1CiphersAndOperation;
            this.NIST_SP800_131A_Mode = true;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Determines whether the server uses SSL for network communication.
        /// </summary>
        [StaticServerSetting]
        public bool Enable { get; set; }

        /// <summary>
        /// The value of the certificate to be used by the server.
        /// </summary>
        [StaticServerSetting]
        public string? CertificateId { get; set; }

        /// <summary>
        /// The file containing the Certificate Authority root public certificate.
        /// </summary>
        [StaticServerSetting]
        public string? CertAuthority { get; set; }

        /// <summary>
        /// Unlike the other certificate paths this one has no summary; it is a static setting and
        /// takes effect only after a restart.
        /// </summary>
        [StaticServerSetting]
        public string? CertRevocationFile { get; set; }

        /// <summary>
        /// The RFC 1421-1424 Base64 certificate to be used by the client when exporting the server KeyId.
        /// </summary>
        [StaticServerSetting]
        public string? ClientExportServerKeyId { get; set; }

        /// <summary>
        /// The name of the file containing the key registered with HP-UX.
        /// </summary>
        [StaticServerSetting]
        public string? KeyFile { get; set; }

        /// <summary>
        /// The name of the file containing the key registered and stashed with Windows.
        /// This key is password protected with the certificate id.
        /// </summary>
        [StaticServerSetting]
        public string? KeyStashFile { get; set; }

        /// <summary>
        /// For Microsoft Certificate store values only.
        /// A label found as the "Friendly Name" of the key in the certificate store. This is used to find multiple keys on one certificate.
        /// </summary>
        [StaticServerSetting]
        public string? KeyLabel { get; set; }

        /// <summary>
        /// An optional list of TLS ciphers.
        /// http://www.openssl.org/docs/apps/ciphers.html#CIPHER_SUITE_NAMES
        /// </summary>
        [StaticServerSetting]
        public string? TLSCipherList { get; set; }

        /// <summary>
        /// Defines if the dependent OpenSSL operates in one of the following FIPS modes.
        /// </summary>
        [StaticServerSetting]
        public FIPSOperationMode FIPSOperationMode { get; set; }

        /// <summary>
        /// Determines whether the dependent OpenSSL should run under NIST_SP_800-131A mode.
        /// </summary>
        [StaticServerSetting]
        public bool NIST_SP800_131A_Mode { get; set; }
        #endregion
    }
}
