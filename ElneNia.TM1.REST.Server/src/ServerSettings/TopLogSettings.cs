using System;
using ElneNia.TM1.REST.Server.Enums;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// Top log group available from this server version; all properties are dynamic, so changes
    /// apply without a restart.
    /// </summary>
    [SupportedVersionSpan(Start = "11.0.00000.918")]
    public class TopLogSettings
    {
        #region CTOR
        /// <summary>
        /// Only ScanFrequency reads ServerSettingsDefaults. Enable and ScanMode are hard-coded and
        /// must be kept in step with TopLogEnabledSetting and TopLogScanModeSetting by hand.
        /// </summary>
        public TopLogSettings()
        {
            this.Enable = false;
            this.ScanMode = TopScanMode.Threads;
            this.ScanFrequency = ServerSettingsDefaults.TopLogScanFrequencySetting;
        }
        #endregion

        #region Properties
        /// <summary>
        /// When set to true, the Top Log will be turned on. When set to false, the Top Log will be turned off and an empty
        /// top.csv log file generated. Default is False.
        /// </summary>
        [DynamicServerSetting]
        public bool Enable { get; set; }

        /// <summary>
        /// To generate either a Threads or Load Average top report. Default is Threads. This setting is deprecated and only needed for TM 10.1 GA or TM 10.2 GA
        /// </summary>
        [DynamicServerSetting]
        public TopScanMode ScanMode { get; set; }

        /// <summary>
        /// The number of seconds for each log writing operation. Default is 5 minutes or 300 seconds.
        /// Default is 300 seconds.
        /// </summary>
        [DynamicServerSetting]
        public TimeSpan ScanFrequency { get; set; }
        #endregion
    }
}
