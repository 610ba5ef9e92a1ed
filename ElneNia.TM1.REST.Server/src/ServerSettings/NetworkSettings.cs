/*
 * Holds the network options: the bind address, the IP version and four timeouts. The constructor
 * defaults to IPv4 and gives all four TimeSpan timeouts the same value from
 * ServerSettingsDefaults, so changing that one default moves all four. IPAddress stays null.
 */
using System;
using ElneNia.TM1.REST.Server.Enums;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class NetworkSettings
    {
        public NetworkSettings()
        {
            IPVersion = IPVersion.IPv4;
            NetReceiveBlockingWaitLimit = ServerSettingsDefaults.NetworkTimeSpanSetting;
            NetReceiveMaxClientIOWaitWithinAPI = ServerSettingsDefaults.NetworkTimeSpanSetting;
            IdleConnectionTimeOut = ServerSettingsDefaults.NetworkTimeSpanSetting;
            ReceiveProgressResponseTimeout = ServerSettingsDefaults.NetworkTimeSpanSetting;
        }

        [StaticServerSetting]
        public string IPAddress { get; set; }

        [StaticServerSetting]
        public IPVersion IPVersion { get; set; }

        /// <summary>
        /// The two receive limits are static options, while the idle and progress-response timeouts
        /// below are dynamic.
        /// </summary>
        [StaticServerSetting]
        public TimeSpan NetReceiveBlockingWaitLimit { get; set; }

        [StaticServerSetting]
        public TimeSpan NetReceiveMaxClientIOWaitWithinAPI { get; set; }

        [DynamicServerSetting]
        public TimeSpan IdleConnectionTimeOut { get; set; }

        [DynamicServerSetting]
        public TimeSpan ReceiveProgressResponseTimeout { get; set; }
    }
}
