/*
 * Holds the add-in's connection state: a server service created on first use, the last credentials
 * supplied, and the user returned by WhoAmI. Being connected means only that this user is not
 * null. GetService builds the service from current settings and tries to log in whenever
 * credentials are stored but no user is connected. SetUserLoginData and Refresh both go through
 * GetService. CloseService clears the service, the user and the credentials, so the next
 * GetService starts over with a fresh service from the current settings.
 */
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Framework.Data.Security;
using System;
using System.Windows;


namespace ElneNia.SoltaRo.AddIn.UI.Internal
{
    public class UserSession
    {
        public UserSession(IClientSettingsService settingsService)
        {
            this.SettingsService = settingsService;
            this.ConnectedUser = null;
        }

        /// <summary>
        /// Created in GetService and cleared by CloseService.
        /// </summary>
        private IAppServerService Service { get; set; }
        public string SoltaRoServerVersionMinimum => "3.9.0.0";
        public IClientSettingsService SettingsService { get; set; }
        public CachedCredentialsDto UserLoginData { get; private set; }
        public bool ConnectedToSoltaRo => this.ConnectedUser != null;
        public SoltaRoUserDto ConnectedUser { get; set; }
        public bool MakeNamedRangesVisible => !this.SettingsService.CurrentSettings.HideNamedRanges;

        /// <summary>
        /// If no service exists yet, the ?. call is skipped; Refresh then creates the service,
        /// applies these credentials through GetService's login step, and queries WhoAmI once more.
        /// </summary>
        public void SetUserLoginData(string userName, string password)
        {
            this.UserLoginData = new CachedCredentialsDto() { UserName = userName, Password = password };
            this.Service?.SetUserCredentials(this.UserLoginData.UserName, this.UserLoginData.Password);
            this.Refresh();
        }

        public IAppServerService GetService()
        {
            var settings = this.SettingsService.CurrentSettings;
            if (this.Service == null)
            {
                IConnectionConfiguration configuration = GeneralUtilities.GetConnectionConfigurationFromSettings(this.SettingsService);
                this.Service = new AppServerService(configuration, settings.EnableLogging);
            }

            // A login is attempted only while disconnected. If it fails, the service is still
            // returned, with its credentials set but no connected user.
            if (!this.ConnectedToSoltaRo && this.UserLoginData != null)
            {
                try
                {
                    this.Service.SetUserCredentials(this.UserLoginData.UserName, this.UserLoginData.Password);
                    this.ConnectedUser = this.Service.WhoAmI();
                }
                catch (Exception ex)
                {
                    // Because the login is retried on every call, this dialog can reappear on each
                    // GetService call made while the credentials fail, including calls from the
                    // Check methods and from Refresh.
                    MessageBox.Show($"Error connecting to SoltaRo Server: {ex.Message}", "Failed to Connect to SoltaRo", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }

            return this.Service;
        }

        /// <summary>
        /// Returns true only if the ping itself returns true; any exception, including one from
        /// creating the service, gives false.
        /// </summary>
        public bool CheckIfServerIsAvailable()
        {
            try
            {
                var service = this.GetService();
                return service.PingApiServer();
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The ping result is ignored, so this returns true whenever the ping does not throw.
        /// </summary>
        public bool CheckIfServerIsCompatible()
        {
            try
            {
                var service = this.GetService();
                service.PingApiServer();
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// GetService assigns a service before returning it, so this is false only when creating
        /// the service throws.
        /// </summary>
        public bool CheckIfServerIsValid()
        {
            try
            {
                var service = this.GetService();
                return service != null;
            }
            catch { }
            return false;
        }        

        public void Refresh()
        {
            //make sure that the server connection is refreshed with the most up-to-date setting, because we're about to call the server
            var service = this.GetService();

            try
            {
                // A failure clears the user, so the next GetService call tries to log in again
                // with the stored credentials.
                this.ConnectedUser = service.WhoAmI();
            }
            catch
            {
                this.ConnectedUser = null;
            }
        }

        /// <summary>
        /// If Disconnect throws, the exception is swallowed before the fields are cleared, so the
        /// service, user and credentials all stay in place.
        /// </summary>
        public void CloseService()
        {
            try
            {
                if (this.Service != null)
                {
                    this.Service.Disconnect();
                    this.Service = null;
                    this.ConnectedUser = null;
                    this.UserLoginData = null;
                }
            }
            catch { }
        }

    }
}
