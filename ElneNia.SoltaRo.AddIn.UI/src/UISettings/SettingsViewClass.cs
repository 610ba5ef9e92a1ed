/*
 * Holds editable server connection settings for a WPF settings dialog, which uses this object as
 * its data context. Values start from the client settings service, or from local defaults when the
 * object is built without one. Every property setter marks the object as changed. ValidateSettings
 * tests the edited values by pinging the server before anything is stored. SaveSettings writes the
 * values back to the service and saves them, but only when something changed.
 */
using System;
using System.Windows;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;

namespace ElneNia.SoltaRo.AddIn.UI.UISettings
{
    public class SettingsViewClass
    {
        /// <summary>
        /// Used by the parameterless constructor; the address default also replaces a null
        /// ServerUrl on save.
        /// </summary>
        private const string DefaultServerAddress = "localhost";
        private const int    DefaultPortNumber    = 8400;
        private const bool   DefaultUseSsl        = true;
        private const string MessageBoxTitle      = "SoltaRo Settings";
        
        private readonly IClientSettingsService _settingsService;
        
        private string _address;
        private int    _portNumber;
        private bool   _useSsl;
        
        public SettingsViewClass()
        {
            _address    = DefaultServerAddress;
            _portNumber = DefaultPortNumber;
            _useSsl     = DefaultUseSsl;
        }
        
        /// <summary>
        /// Copies the current settings into local fields, so edits stay out of the service until
        /// SaveSettings runs.
        /// </summary>
        public SettingsViewClass(IClientSettingsService settingsService)
        {
            _settingsService = settingsService;

            _address    = _settingsService.CurrentSettings.ServerAddress;
            _portNumber = _settingsService.CurrentSettings.ServerPort;
            _useSsl     = _settingsService.CurrentSettings.UseSSL;

            Changed = false;
        }
        
        /// <summary>
        /// Set by any setter, even when the new value equals the old one, so SaveSettings will then
        /// write.
        /// </summary>
        public bool Changed { get; set; }
        
        public string ServerUrl 
        { 
            get => _address;
            set
            {
                Changed  = true;
                _address = value;
            } 
        }

        public int PortNumber
        {
            get => _portNumber;
            set
            {
                Changed     = true;
                _portNumber = value;
            } 
        }

        public bool UseSsl
        {
            get => _useSsl;
            set
            {
                Changed = true;
                _useSsl = value;
            } 
        }

        public void ShowView()
        {
            var formSettings = new FormSettings { DataContext = this };
            // ShowDialog blocks until the settings form closes.
            formSettings.ShowDialog();
        }

        public bool ValidateSettings()
        {
            var valid = false;

            try
            {
                // Starts from the stored connection configuration and overrides address, port and
                // SSL with the edited values, so the unsaved edits are what get tested.
                var connectionConfig = GeneralUtilities.GetConnectionConfigurationFromSettings(_settingsService);
                
                connectionConfig.Address    = ServerUrl;
                connectionConfig.PortNumber = (uint)PortNumber;
                connectionConfig.UseSsl     = UseSsl;

                IAppServerService apiService = new AppServerService(connectionConfig, true);
                // The ping result is returned. If any exception occurs instead, the error is shown
                // in a message box and the method returns false.
                valid = apiService.PingApiServer();
            }
            catch (Exception e)
            {
                    MessageBox.Show("Test connection failed:" + Environment.NewLine + Environment.NewLine + e.Message +
                                    Environment.NewLine + Environment.NewLine + "Please check your settings and try again.", 
                                    MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error
                );
            }

            return valid;
        }

        public bool SaveSettings()
        {
            // When nothing changed there is nothing to write, and that counts as success.
            if (!Changed) return true;

            try
            {
                _settingsService.CurrentSettings.ServerAddress = ServerUrl ?? DefaultServerAddress;
                _settingsService.CurrentSettings.ServerPort    = PortNumber;
                _settingsService.CurrentSettings.UseSSL        = UseSsl;

                _settingsService.Save();
                
                return true;
            }
            catch
            {
                // Any failure while assigning or saving is reported only as false.
                return false;
            }
        }
    }
}
