using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Client.Utils;
using System;
using System.IO;
using System.Threading;

namespace ElneNia.SoltaRo.Client.Services
{
    public class ClientSettingsService : IClientSettingsService
    {
        private readonly string _settingsFile;
        public const string SettingsFileName = "settings.json";
        private IClientSettings _currentSettings;
        private DateTime? _lastApiWrite;

        public event Action OnConfigurationChanged;

        private readonly object _lock = new object();

        /// <summary>
        /// Logger is still null during this first Load, so nothing from it is logged. A missing
        /// file is replaced with defaults before the constructor returns.
        /// </summary>
        public ClientSettingsService()
        {
            _settingsFile = Path.Combine(GetSettingsPath(), SettingsFileName);
            Load(); // this will insert a settings file containing the defaults on first launch!
        }

        /// <inheritdoc />
        public IClientSettings CurrentSettings
        {
            get
            {
                lock (_lock)
                {
                    return _currentSettings;
                }
            }
        }

        public ILogger Logger { get; set; }

        /// <inheritdoc />
        public void Save()
        {
            // Writes once with no retry. Any failure, including a file locked by another process,
            // is rethrown wrapped.
            try
            {
                var data = JsonConvert.SerializeObject(CurrentSettings, Formatting.Indented);
                File.WriteAllText(_settingsFile, data);
            }
            catch (Exception ex)
            {
                throw new Exception("Error saving configuration to file", ex);
            }
        }

        /// <inheritdoc />
        public void Load()
        {
            // Skips the reload for 10 seconds after UpdateServiceConfigurationFromApi wrote the
            // file, so that write is not read straight back. This check runs outside the lock.
            if (_lastApiWrite.HasValue)
            {
                var elapsed = (DateTime.Now - _lastApiWrite.Value).TotalSeconds;

                if (elapsed < 10.0)
                {
                    Logger?.LogDebug("Reloading settings aborted due to cooldown period");
                    return;
                }
            }

            lock (_lock)
            {
                ClientSettings newSettings = null;
                var readBlocked = false;

                Logger?.LogDebug("Reloading settings from disk");

                // ReSharper disable once GrammarMistakeInComment
                // there is a race condition between the updates of the settings and the reads throughout the ribbon
                if (File.Exists(_settingsFile))
                {
                    // Up to 5 attempts, 1 second apart. If all 5 hit an IOException, the current
                    // settings are kept, or defaults are used without overwriting the file.
                    var retries = 5; // Maximum number of retries
                    while (retries > 0)
                    {
                        try
                        {
                            var dataSource = File.ReadAllText(_settingsFile);

                            // we set the DefaultValueHandling to Populate to prevent
                            // existing property-values in the settings file to be overwritten with their respective defaults
                            // if the properties on the ClientSettings class change
                            newSettings = JsonConvert.DeserializeObject<ClientSettings>(dataSource, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Populate });
                            break; // Success, exit the retry loop
                        }
                        catch (IOException)
                        {
                            Logger?.LogDebug("Reload failed due to IO error");
                            // File is being used by another process, retry after a delay
                            Thread.Sleep(1000); // Wait for 1 second before retrying
                            retries--;
                            readBlocked = retries == 0;
                        }
                        catch (Exception ex)
                        {
                            Logger?.LogError("Reloading failed fatal", ex);
                            throw new Exception("Error deserializing config file", ex);
                        }
                    }
                }

                if (newSettings == null && readBlocked && _currentSettings != null)
                {
                    Logger?.LogDebug("Keeping current settings, settings file could not be read");
                    return;
                }

                // Also reached when the file holds "null" or is empty, because deserializing
                // returns null then. The file is overwritten with defaults in that case.
                if (newSettings == null)
                {
                    // initialize default settings
                    Logger?.LogDebug("Loading default settings");
                    newSettings = new ClientSettings();
                    newSettings.SetDefaultSettings();

                    // serialize them immediately, also evades race-condition above
                    try
                    {
                        // we set the DefaultValueHandling to Populate to have always the complete configuraiton template on the first time,
                        //   even if the default-value is 'unset'
                        var data = JsonConvert.SerializeObject(newSettings, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Populate });
                        if (!readBlocked)
                            File.WriteAllText(_settingsFile, data);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Error saving configuration to file", ex);
                    }
                }

                newSettings.ValidateSettings();

                _currentSettings = newSettings;
            }

            // Raised after the lock is released, so handlers run without holding it. It is not
            // raised when the cooldown skips the reload.
            OnConfigurationChanged?.Invoke();
        }

        /// <summary>
        /// Keeps the caller's instance itself, not a Clone, so later changes to it show through
        /// CurrentSettings.
        /// </summary>
        public void UpdateServiceConfigurationFromApi(IClientSettings settings)
        {
            Logger?.LogDebug("Saving settings");
            lock (_lock)
            {
                _currentSettings = settings;
            }

            var retries = 5; // Maximum number of retries
            while (retries > 0)
            {
                try
                {
                    // Stamped before each attempt so a Load in the next 10 seconds is skipped even
                    // if the write fails.
                    _lastApiWrite = DateTime.Now;
                    lock (_lock)
                    {
                        var data = JsonConvert.SerializeObject(_currentSettings, Formatting.Indented);
                        File.WriteAllText(_settingsFile, data);
                    }

                    break; // Success, exit the retry loop
                }
                catch (IOException)
                {
                    Logger?.LogDebug("Saving settings failed due to IO Error");
                    // File is being used by another process, retry after a delay
                    Thread.Sleep(1000); // Wait for 1 second before retrying
                    // After 5 failed attempts the loop ends without an error. The settings stay in
                    // memory only and the event below still fires.
                    retries--;
                    continue;
                }
                catch (Exception ex)
                {
                    Logger?.LogError("Saving settings fatal failure", ex);
                    throw new Exception("Error saving configuration to file", ex);
                }
            }


            OnConfigurationChanged?.Invoke();
        }

        public string GetSettingsPath()
        {
            // Combining with an empty segment returns the code base path unchanged.
            return Path.Combine(GeneralUtils.GetCodeBasePath(), "");
        }
    }
}
