using System;
using System.Linq;

namespace ElneNia.SoltaRo.Client.Services
{
    /// <summary>
    /// An interface for client settings services.
    /// </summary>
    public interface IClientSettingsService
    {
        /// <summary>
        /// Event that is invoked whenever a setting has changed.
        /// </summary>
        event Action OnConfigurationChanged;

        /// <summary>
        /// Save the current configuration to disk.
        /// </summary>
        void Save();

        /// <summary>
        /// The current live settings object.
        /// 
        /// DO NOT SAVE THIS since it does not validate the settings.
        /// </summary>
        IClientSettings CurrentSettings { get; }

        /// <summary>
        /// Load the configuration settings from disk.
        /// 
        /// If settings are not present, then default settings are saved and used.
        /// </summary>
        void Load();

        /// <summary>
        /// Get the physical path to the config file.
        /// </summary>
        string GetSettingsPath();
    }
}
