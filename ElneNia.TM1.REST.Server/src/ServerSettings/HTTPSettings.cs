/*
 * Holds the HTTP port, a static and required option that stays 0 by default, and a session timeout
 * taken from ServerSettingsDefaults.
 */
using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class HTTPSettings
    {
        public HTTPSettings()
        {
            SessionTimeout = ServerSettingsDefaults.HTTPSessionTimeoutSetting;
        }

        [StaticServerSetting, RequiredServerSetting]
        public int Port { get; set; }
        
        [DynamicServerSetting]
        public TimeSpan SessionTimeout { get; set; }
    }
}
