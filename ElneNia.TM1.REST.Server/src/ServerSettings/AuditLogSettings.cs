/*
 * Holds the audit log options in one class. The constructor sets every property: logging is off,
 * and the update interval and both kilobyte limits are copied from ServerSettingsDefaults. All
 * four properties carry the dynamic setting attribute.
 */
using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// Audit log options; sizes are given in kilobytes, and 102400 KB is 100 MB.
    /// </summary>
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class AuditLogSettings
    {
        public AuditLogSettings()
        {
            Enable = false;
            UpdateInterval = ServerSettingsDefaults.AuditLogUpdateIntervalSetting;
            MaxFileSizeKilobytes = ServerSettingsDefaults.AuditLogMaxFileSizeKilobytesSetting;
            // Both limits are plain ints in kilobytes, so a byte figure must be divided by 1024
            // before it is stored.
            MaxQueryMemoryKilobytes = ServerSettingsDefaults.AuditLogMaxQueryMemoryKilobytesSetting;
        }

        [DynamicServerSetting]
        public bool Enable { get; set; }
        [DynamicServerSetting]
        public TimeSpan UpdateInterval { get; set; }
        [DynamicServerSetting]
        public int MaxFileSizeKilobytes { get; set; }
        [DynamicServerSetting]
        public int MaxQueryMemoryKilobytes { get; set; }
    }
}
