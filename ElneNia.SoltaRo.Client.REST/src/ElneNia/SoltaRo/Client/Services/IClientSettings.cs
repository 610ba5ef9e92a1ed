namespace ElneNia.SoltaRo.Client.Services
{
    /// <summary>
    /// An interface for client settings objects.
    /// </summary>
    public interface IClientSettings
    {
        /// <summary>
        /// The app server URL.
        /// </summary>
        string ServerAddress { get; set; }
        /// <summary>
        /// The app server port.
        /// </summary>
        int ServerPort { get; set; }
        /// <summary>
        /// If true, then the app server URL should be referenced as https://.
        /// </summary>
        bool UseSSL { get; set; }
        /// <summary>
        /// Whether or not to enable logging within the add-in.
        /// </summary>
        bool EnableLogging { get; set; }
        /// <summary>
        /// Whether or not to hide named ranges created by the add-in.
        /// </summary>
        bool HideNamedRanges { get; set; }
        /// <summary>
        /// Reset this settings object to the default settings defined in code.
        /// </summary>
        void SetDefaultSettings();
        /// <summary>
        /// Clone this class's values into a new IClientSettings instance and return it.
        /// </summary>
        /// <returns>IClientSettings</returns>
        IClientSettings Clone();
        /// <summary>
        /// Validate this object for consistency, then perform any self-healing operations required to fix errors.
        /// </summary>
        void ValidateSettings();
    }
}
