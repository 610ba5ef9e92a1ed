/*
 * Ends the configuration wizard by loading the current settings, clearing their in-wizard flag,
 * storing them back and only then moving on to the next step. Any exception along the way is shown
 * to the user as an error and is not rethrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard
{
    public partial class Finish
    {
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private ISettingsRepositoryService _settingsRepositoryService { get; set; }
        [Inject] private IJSRuntime jsRuntime { get; set; }

        private async Task SaveAndNavigate()
        {
            try
            {
                var settings = _settingsRepositoryService.GetSettings();

                settings.InWizard = false;
                // If storing the settings throws, navigation is skipped and the wizard stays
                // marked as in progress.
                _settingsRepositoryService.SetSettings(settings);

                await NavigateToNextStep();
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }
    }
}
