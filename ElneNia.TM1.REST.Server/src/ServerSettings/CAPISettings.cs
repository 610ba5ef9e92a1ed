/*
 * Holds the CAPI options. Compression and progress messages are switched on by default, and the
 * version precision comes from ServerSettingsDefaults.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class CAPISettings
    {
        public CAPISettings()
        {
            MessageCompression = true;
            ProgressMessage = true;
            ClientVersionPrecision = ServerSettingsDefaults.ClientVersionPrecisionSetting;
        }

        /// <summary>
        /// The constructor does not set either port, so both stay 0 until loaded.
        /// ClientVersionMaximum and ClientVersionMinimum likewise stay 0.
        /// </summary>
        [StaticServerSetting]
        public int Port { get; set; }
        [StaticServerSetting]
        public int ClientMessagePort { get; set; }
        [StaticServerSetting]
#pragma warning disable 1591
        public bool MessageCompression { get; set; }
        [StaticServerSetting]
        public bool ProgressMessage { get; set; }

        [DynamicServerSetting]
        public int ClientVersionMaximum { get; set; }
        [DynamicServerSetting]
        public int ClientVersionMinimum { get; set; }
        [DynamicServerSetting]
        public int ClientVersionPrecision { get; set; }
    }
}
