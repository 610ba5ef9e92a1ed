/*
 * Holds the event log options. The constructor turns logging off and copies the scan frequency,
 * two thread time thresholds, the blocking count and the pooled-memory threshold from
 * ServerSettingsDefaults, so a new instance is fully filled. Every property carries the dynamic
 * setting attribute.
 */
using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// Event log thresholds. The time thresholds come from shared defaults, and the pooled-memory
    /// threshold defaults to 0 MB.
    /// </summary>
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class EventLogSettings
    {
        public EventLogSettings()
        {
            Enable = false;
            ScanFrequency = ServerSettingsDefaults.EventLogScanFrequencySetting;
            ThresholdForPooledMemoryInMB = ServerSettingsDefaults.EventLogThresholdForPooledMemoryInMBSetting;
            // Each assignment is independent, so their order here does not have to match the order
            // of the declarations below.
            ThresholdForThreadBlockingNumber = ServerSettingsDefaults.EventLogThresholdForThreadBlockingNumberSetting;
            ThresholdForThreadRunningTime = ServerSettingsDefaults.EventLogThresholdForThreadRunningTimeSetting;
            ThresholdForThreadWaitingTime = ServerSettingsDefaults.EventLogThresholdForThreadWaitingTimeSetting;
        }

        [DynamicServerSetting]
        public bool Enable { get; set; }
        [DynamicServerSetting]
        public TimeSpan ScanFrequency { get; set; }
        [DynamicServerSetting]
        public TimeSpan ThresholdForThreadRunningTime { get; set; }
        [DynamicServerSetting]
        public TimeSpan ThresholdForThreadWaitingTime { get; set; }
        /// <summary>
        /// This threshold is a count, not a TimeSpan like the two thread thresholds above it.
        /// </summary>
        [DynamicServerSetting]
        public int ThresholdForThreadBlockingNumber { get; set; }
        /// <summary>
        /// This value is in megabytes, whereas the audit log limits are in kilobytes.
        /// </summary>
        [DynamicServerSetting]
        public int ThresholdForPooledMemoryInMB { get; set; }
    }
}
