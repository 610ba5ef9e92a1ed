/*
 * Drives the wizard's license step by copying the current license from the server license provider
 * into display properties and letting the user activate a key. It subscribes to the provider's
 * license-updated event on initialization and unsubscribes on disposal, so the provider keeps no
 * handler pointing at a discarded page. Activation first tries the automatic path. If that throws,
 * it builds a manual request, posts it from the browser through a JavaScript function and hands
 * the response back to the licensing service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using AlmeFen.Client.Model;
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard
{
    public partial class License : IDisposable
    {
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IJSRuntime JsRuntime { get; set; }
        [Inject] private IServerLicenseProvider _serverLicenseProvider { get; set; }

        public bool LoadingVisible { get; set; }
        public string LicenseMessage { get; set; }
        public string LicenseKey { get; set; }
        public string NextMessage { get; set; }
        public bool ShowWarning { get; set; }
        public bool ShowTitle { get; set; }

        protected override async Task OnInitializedAsync()
        {
            _serverLicenseProvider.OnLicenseUpdated += ServerLicenseProviderOnOnLicenseUpdated;
            // Called once directly so the display properties are filled for the first render, not
            // only after a later update event.
            ServerLicenseProviderOnOnLicenseUpdated();

            await base.OnInitializedAsync();
        }

        private void ServerLicenseProviderOnOnLicenseUpdated()
        {
            var licensingService = _serverLicenseProvider.GetLicensingService();
            var license = licensingService.License;

            LicenseKey = license.LicenseKey;
            NextMessage = license.AllowAccess ? "Next" : "Skip";

            // LicenseMessage is set only when access is allowed; otherwise it keeps its previous
            // value, which Activate empties beforehand.
            if (license.AllowAccess)
            {
                if (license.LicenseTypeName == LicenseTypeEnum.Trial)
                    LicenseMessage = $"Excellent, it looks like this is a trial which ends in {license.ExpirationsDays} days.";

                else
                    LicenseMessage = $"Excellent, it looks like this is a subscription which ends on {license.Expiration:MMMM d, yyyy}.";
            }

            ShowWarning = !license.AllowAccess;
            ShowTitle = license.AllowAccess;
        }

        private async Task Activate()
        {
            try
            {
                LoadingVisible = true;
                LicenseMessage = string.Empty;

                // The key is trimmed, a null key stays null, and the other arguments are filled
                // with empty strings and an empty collection.
                await _serverLicenseProvider.GetLicensingService().AutomaticActivate(LicenseKey?.Trim(), string.Empty, string.Empty, string.Empty, string.Empty, []);
            }
            catch (Exception)
            {
                // Reached only when automatic activation throws; the first exception is discarded,
                // and only a failure of this manual path is reported.
                try
                {
                    var url = "https://software.elnenia.com/almefen/api/Activation/Activate";

                    var activationRequest = _serverLicenseProvider.GetLicensingService().ManualActivateRequest(LicenseKey?.Trim(), string.Empty, string.Empty, string.Empty, string.Empty, []);

                    // The raw response from the postUrlData JavaScript function is converted to a
                    // string, or null if there is none, before being passed to
                    // ManualActivateResponse.
                    object responseData = await JsRuntime.InvokeAsync<object>("postUrlData", url, activationRequest);

                    _serverLicenseProvider.GetLicensingService().ManualActivateResponse(responseData?.ToString());

                }
                catch (Exception e)
                {
                    _notificationService.ShowError(new Exception("Error activating license", e));
                }
            }
            finally
            {
                // Runs whether or not activation succeeded: it hides the loading indicator,
                // re-reads the license into the display properties and asks for a re-render
                // through the component's dispatcher.
                LoadingVisible = false;
                ServerLicenseProviderOnOnLicenseUpdated();
                await InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            _serverLicenseProvider.OnLicenseUpdated -= ServerLicenseProviderOnOnLicenseUpdated;
        }
    }
}
