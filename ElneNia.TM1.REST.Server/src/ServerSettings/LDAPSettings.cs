/*
 * Holds the LDAP connection and search options. The constructor leaves LDAP disabled, takes the
 * port from ServerSettingsDefaults, turns on the server account and clears all three SSL flags.
 * Host, WellKnownUserName, both password files and SearchBase stay null until they are set. Every
 * property carries the static setting attribute.
 */
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// Defaults: disabled, port 389, server account on, search field "cn", and no SSL verification
    /// flags set.
    /// </summary>
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class LDAPSettings
    {
        public LDAPSettings()
        {
            Enable = false;
            Port = ServerSettingsDefaults.LDAPPortSetting;
            UseServerAccount = true;
            // Starts empty rather than null.
            VerifyCertServerNames = new List<string>();
            // These three SSL flags are separate bools with no check that ties them together, so
            // each one is read on its own.
            VerifyServerSSLCert = false;
            SkipSSLCertVerification = false;
            SkipSSLCRLVerification = false;
            SearchField = "cn";
        }

        [StaticServerSetting]
        public bool Enable { get; set; }
        [StaticServerSetting]
        public string Host { get; set; }
        [StaticServerSetting]
        public int Port { get; set; }
        [StaticServerSetting]
        public bool UseServerAccount { get; set; }
        /// <summary>
        /// The setter is public, so after construction a caller can still replace the empty default
        /// list, even with null.
        /// </summary>
        [StaticServerSetting]
        public List<string> VerifyCertServerNames { get; set; }
        [StaticServerSetting]
        public bool VerifyServerSSLCert { get; set; }
        [StaticServerSetting]
        public bool SkipSSLCertVerification { get; set; }
        [StaticServerSetting]
        public bool SkipSSLCRLVerification { get; set; }
        [StaticServerSetting]
        public string WellKnownUserName { get; set; }
        /// <summary>
        /// Both password files are held only as path strings, and nothing here checks that the
        /// files exist.
        /// </summary>
        [StaticServerSetting]
        public string PasswordFile { get; set; }
        [StaticServerSetting]
        public string PasswordKeyFile { get; set; }
        [StaticServerSetting]
        public string SearchBase { get; set; }
        [StaticServerSetting]
        public string SearchField { get; set; }
    }
}
