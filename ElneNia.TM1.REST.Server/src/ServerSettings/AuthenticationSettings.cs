/*
 * Holds the authentication options. The security package defaults to Kerberos, the principal name
 * to SYSTEM, integrated security to Basic, and the login-attempt limit to a value from
 * ServerSettingsDefaults. The package and principal name are static options, and the mode and
 * attempt limit are dynamic.
 */
using ElneNia.TM1.REST.Server.Enums;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class AuthenticationSettings
    {
        public AuthenticationSettings()
        {
            SecurityPackageName = "Kerberos";
            ServicePrincipalName = "SYSTEM";
            IntegratedSecurityMode = SecurityMode.Basic;
            MaximumLoginAttempts = ServerSettingsDefaults.MaximumLoginAttemptsSetting;
        }

        [StaticServerSetting]
        public string SecurityPackageName { get; set; }
        [StaticServerSetting]
        public string ServicePrincipalName { get; set; }
        [DynamicServerSetting]
        public SecurityMode IntegratedSecurityMode { get; set; }
        [DynamicServerSetting]
        public int MaximumLoginAttempts { get; set; }
    }
}
