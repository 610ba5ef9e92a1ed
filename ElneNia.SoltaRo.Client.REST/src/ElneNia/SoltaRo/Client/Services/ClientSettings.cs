/*
 * Holds the client's connection and display options as plain mutable properties.
 * SetDefaultSettings fills in the connection values, and Clone returns a new ClientSettings
 * carrying the same five values.
 */
namespace ElneNia.SoltaRo.Client.Services
{
    public class ClientSettings : IClientSettings
    {
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public bool UseSSL { get; set; }
        public bool EnableLogging { get; set; }
        public bool HideNamedRanges { get; set; }

        /// <summary>
        /// Leaves HideNamedRanges untouched, so on a fresh instance it stays false.
        /// </summary>
        public void SetDefaultSettings()
        {
            ServerAddress = "localhost";
            ServerPort = 8400;
            UseSSL = true;
            EnableLogging = true;
        }

        /// <summary>
        /// Copies every one of the five properties; a property added later must be added here too,
        /// or clones will silently drop it.
        /// </summary>
        public IClientSettings Clone()
        {
            return new ClientSettings
            {
                ServerAddress = ServerAddress,
                ServerPort = ServerPort,
                UseSSL = UseSSL,
                EnableLogging = EnableLogging,
                HideNamedRanges = HideNamedRanges,
            };
        }

        public void ValidateSettings()
        {
        }
    }
}
