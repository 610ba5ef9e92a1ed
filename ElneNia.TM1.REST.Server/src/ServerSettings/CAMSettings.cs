/*
 * Holds the CAM connection options: SSL use, client and server URIs, the portal variable file,
 * passport ping timing, retry count and client creation. The constructor takes the ping interval
 * and retry count from ServerSettingsDefaults and leaves ClientURI and PortalVariableFile null.
 */
using System;
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class CAMSettings
    {
        public CAMSettings()
        {
            UseSSL = false;
            ClientPingCAMPassport = ServerSettingsDefaults.ClientPingCAMPassportSetting;
            ServerCAMURIRetryAttempts = ServerSettingsDefaults.ServerCAMURIRetryAttemptsSetting;
            CreateNewCAMClients = true;
            ServerURIs = new List<string>( 0 );
        }

        [StaticServerSetting]
        public bool UseSSL { get; set; }
        [DynamicServerSetting]
        public string ClientURI { get; set; }
        /// <summary>
        /// This is the only property in the class with no static or dynamic marker. It starts as an
        /// empty list with zero capacity, not as null.
        /// </summary>
        public List<string> ServerURIs { get; set; }
        [StaticServerSetting]
        public string PortalVariableFile { get; set; }
        [DynamicServerSetting]
        public TimeSpan ClientPingCAMPassport { get; set; }
        [DynamicServerSetting]
        public int ServerCAMURIRetryAttempts { get; set; }
        [DynamicServerSetting]
        public bool CreateNewCAMClients { get; set; }
    }
}
