/*
 * Holds the server log options. The constructor turns logging off and takes the release line count
 * from ServerSettingsDefaults.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// A release line count of 5000 is the default.
    /// </summary>
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class ServerLogSettings
    {
        public ServerLogSettings()
        {
            Enable = false;
            LogReleaseLineCount = ServerSettingsDefaults.LogReleaseLineCountSetting;
        }

        /// <summary>
        /// Enable is marked static, while LogReleaseLineCount below is marked dynamic.
        /// </summary>
        [StaticServerSetting]
        public bool Enable { get; set; }

        [DynamicServerSetting]
        public int LogReleaseLineCount { get; set; }
    }
}
