/*
 * Holds the client-facing options: the minimum password length and the properties sync interval,
 * both defaulted from ServerSettingsDefaults, plus one optional flag.
 */
using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class ClientSettings
    {
        public ClientSettings()
        {
            PasswordMinimumLength = ServerSettingsDefaults.PasswordMinimumLengthSetting;
            PropertiesSyncInterval = ServerSettingsDefaults.PropertiesSyncIntervalSetting;
        }

        [DynamicServerSetting]
        public int PasswordMinimumLength { get; set; }

        [DynamicServerSetting]
        public TimeSpan PropertiesSyncInterval { get; set; }

        /// <summary>
        /// Null means unset; the constructor leaves this value null.
        /// </summary>
        [StaticServerSetting]
        public bool? RetainNonCAMGroupMembership { get; set; }
    }
}
