/*
 * Holds the file-retry options: a count, a delay and a list of file specs. All three are dynamic,
 * and the constructor takes each of them from ServerSettingsDefaults.
 */
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class FileRetrySettings
    {
        public FileRetrySettings()
        {
            FileRetryCount = ServerSettingsDefaults.FileRetryCountSetting;
            FileRetryDelayMilliseconds = ServerSettingsDefaults.FileRetryDelayMillisecondsSetting;
            FileRetryFileSpec = ServerSettingsDefaults.FileRetryFileSpecSetting;
        }

        [DynamicServerSetting]
        public int FileRetryCount { get; set; }
        /// <summary>
        /// The delay is a plain int number of milliseconds, unlike the TimeSpan values used by the
        /// other settings classes.
        /// </summary>
        [DynamicServerSetting]
        public int FileRetryDelayMilliseconds { get; set; }
        [DynamicServerSetting]
        public List<string> FileRetryFileSpec { get; set; }
    }
}
