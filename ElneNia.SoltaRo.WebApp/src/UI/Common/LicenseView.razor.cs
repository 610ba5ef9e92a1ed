/*
 * Shows and changes the product's license state in a sidebar view, taking all of it from the
 * injected license provider. The license and its key are reloaded each time parameters are set,
 * and a provider update event triggers a re-render until the component is disposed. Activation
 * first tries the automatic call. If that throws, it builds a manual request, posts it through a
 * browser script and feeds the reply back. A separate clipboard pair lets the user carry a manual
 * request out and paste a reply in. Each action sets LoadingVisible around its work and reports
 * failures as wrapped errors through the notification service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Common;

public partial class LicenseView : ComponentBase, ISideBarHelp, IDisposable {

    /// <summary>
    /// Evaluated on every read, asking the provider for the current license each time, so the
    /// sidebar text follows activation or release without caching.
    /// </summary>
    public string DocumentationTitle => _serverLicenseProvider.GetLicense().AllowAccess 
        ? $"A valid license has been activated for this product."
        : $"There is no valid license for this product. Please activate a license key to continue.";
    
    public string DocumentationUrl => "https://vendor.example";
    
    public string Documentation => _serverLicenseProvider.GetLicense().AllowAccess 
        ? $"Select the Release button to deactivate this product."
        : $"Select the Release button to deactivate this product."
    ;

    /// <summary>
    /// Holds the license as last loaded by LoadLicense. Activate and the manual paths read its
    /// contact fields, so they rely on an earlier load having succeeded.
    /// </summary>
    public ICWServerLicense License { get; set; }
    /// <summary>
    /// Editable key seeded from the loaded license. Activation sends this value, trimmed, rather
    /// than License.LicenseKey.
    /// </summary>
    public string? LicenseKey { get; set; }
    public bool LoadingVisible { get; set; }

    [Inject] private ISideBarService _sideBarService { get; set; }
    [Inject] private IJSRuntime JsRuntime { get; set; }
    [Inject] private ClipboardService _clipboardService { get; set; }
    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Inject] private IServerLicenseProvider _serverLicenseProvider { get; set; }
    
    protected override async Task OnInitializedAsync() {
        // Subscribed once per component instance and removed again in Dispose, so the provider
        // stops calling into a discarded view.
        _serverLicenseProvider.OnLicenseUpdated += OnLicenseUpdated;
        await base.OnInitializedAsync();
    }

    protected override async Task? OnParametersSetAsync() {
        // Reloading here rather than only at init means each parameter change picks up the
        // provider's latest license.
        LoadLicense();
        await base.OnParametersSetAsync();
    }

    private async void OnLicenseUpdated() {
        // The event can be raised outside the renderer's context, so InvokeAsync marshals the
        // re-render back onto it.
        await InvokeAsync(StateHasChanged); // Force re-render when license updates
    }

    private void LoadLicense() {
        try {
            LoadingVisible = true;
            License = _serverLicenseProvider.GetLicense();
            LicenseKey = License.LicenseKey;
        } catch (Exception ex) {
            // On failure, License and LicenseKey keep their previous values, and the original
            // exception travels as the inner exception of the reported one.
            _notificationService.ShowError(new Exception("Error loading license", ex));
        } finally {
            LoadingVisible = false;
        }
    }

    private async Task Release() {
        try {
            LoadingVisible = true;
            // Deactivation runs first, then the reload makes License and LicenseKey reflect the
            // released state.
            await _serverLicenseProvider.GetLicensingService().AutomaticDeactivate();
            LoadLicense();
        } catch (Exception e) {
            _notificationService.ShowError(new Exception("Error releasing license", e));
        } finally {
            LoadingVisible = false;
        }
    }
    
    private async Task Activate() {
        try {
            LoadingVisible = true;
            // The null-conditional trims pass null through unchanged, so a missing key or contact
            // field is sent as null rather than as an empty string.
            await _serverLicenseProvider.GetLicensingService().AutomaticActivate(
                LicenseKey?.Trim(),
                License.ContactName?.Trim(),
                License.ContactEmail?.Trim(),
                License.ContactCompany?.Trim(),
                string.Empty,
                new Dictionary<string,string>()
            );
            _sideBarService.CloseDrawer();
        } catch (Exception) {
            // Any exception from the automatic path, not only network errors, lands here and
            // starts the manual fallback.
            try {
                string url = $"https://licensing.example/activation/api/Activation/Activate";
                string data = _serverLicenseProvider.GetLicensingService().ManualActivateRequest(
                    LicenseKey?.Trim(),
                    License.ContactName?.Trim(),
                    License.ContactEmail?.Trim(),
                    License.ContactCompany?.Trim(),
                    string.Empty,
                    new Dictionary<string,string>()
                );
                // The browser posts the manual request through the postUrlData script function.
                // Its result becomes the activation reply via ToString, or null if the script
                // returned null.
                object bootstrapVersion = await JsRuntime.InvokeAsync<object>("postUrlData", url, data);
                _serverLicenseProvider.GetLicensingService().ManualActivateResponse(bootstrapVersion?.ToString());
                _sideBarService.CloseDrawer();
            } catch (Exception e) {
                // Only a failure of the fallback is reported, so an automatic failure that the
                // manual route recovers from stays silent.
                _notificationService.ShowError(new Exception("Error activating license", e));
            }
        } finally {
            LoadingVisible = false;
        }
    }

    private async Task OnManualGenerate() {
        try {
            LoadingVisible = true;
            // Builds the same request text that the fallback in Activate posts, but hands it to
            // the user through the clipboard instead of sending it.
            string response = _serverLicenseProvider.GetLicensingService().ManualActivateRequest(
                LicenseKey?.Trim(),
                License.ContactName?.Trim(),
                License.ContactEmail?.Trim(),
                License.ContactCompany?.Trim(),
                string.Empty,
                new Dictionary<string,string>()
            );
            // Add the response to the clipboard
            await _clipboardService.WriteTextAsync(response);
            // Show the notification
            await _notificationService.ShowAlert("Manual Activation", "Manual activation code copied to clipboard.");
        } catch (Exception e) {
            _notificationService.ShowError(new Exception("Error generating manual activation code", e));
        } finally {
            LoadingVisible = false;
        }
    }
    
    private async Task OnManualActivate() {
        try {
            LoadingVisible = true;
            // Expects the clipboard to hold the reply to a request made by OnManualGenerate. The
            // text is passed straight to the licensing service, and any exception it raises is
            // reported by the catch below.
            string text = await _clipboardService.ReadTextAsync();
            _serverLicenseProvider.GetLicensingService().ManualActivateResponse(text);
            await _notificationService.ShowAlert("Manual Activation", "Activation successful.");
        } catch (Exception e) {
            _notificationService.ShowError(new Exception("Error manually activating license", e));
        } finally {
            LoadingVisible = false;
        }
    }

    public void Dispose() {
        // Unsubscribe to avoid memory leaks
        _serverLicenseProvider.OnLicenseUpdated -= OnLicenseUpdated;
    }

}
