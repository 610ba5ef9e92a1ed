/*
 * Holds the debug log directory, a static option that stays null by default.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class DebugLogSettings
    {
        [StaticServerSetting]
        public string LoggingDirectory { get; set; }
    }
}
