/*
 * Backs a dialog for a webhook trigger by building the URL that fires the trigger and copying it
 * to the clipboard. WebHookURL is recomputed on each read. It combines the bootstrapper SSL
 * setting, the web app host and port from the settings repository, the project id, the trigger's
 * action name and an access token. Without an action name the URL is empty and copying is refused
 * with an error notification.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.AccessToken;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.Utils;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.TriggerViews
{
    public partial class WebHookTriggerEditorView
    {
        [Inject] private IAccessTokenService _accessTokenService { get; set; }
        [Inject] private ISettingsRepositoryService _settingsService { get; set; }
        [Inject] private IBootstrapperSettingsService _bootstrapperSettingsService { get; set; }

        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private ClipboardService _clipboardService { get; set; }

        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

        [Parameter] public WebHookTrigger TriggerModel { get; set; } = null!;
        [Parameter] public DataCollectionProjectModelRw CollectionProject { get; set; } = null!;

        public string WebHookURL => GetWebHookURL();



        public async Task CopyToClipboard()
        {

            try
            {

                // Without this check GetWebHookURL would return an empty string and that empty
                // text would be copied.
                if (string.IsNullOrEmpty(TriggerModel.ActionName))
                    throw new Exception("Enter an action name.");

                await _clipboardService.WriteTextAsync(WebHookURL);
                await _notificationService.ShowAlert("Information", "Webhook URL copied to clipboard.");
            }
            catch (Exception e)
            {
                _notificationService.ShowError(e);
            }
        }

        private string GetWebHookURL()
        {
            if (string.IsNullOrEmpty(TriggerModel.ActionName)) return string.Empty;
            // For example, with SSL on, port 5000, project p and action a, the result uses https,
            // port 5000 and ends with the path /api/v1/webhook/p/a followed by the accessToken
            // query value.
            string protocol = _bootstrapperSettingsService.Settings.UseSSL ? "https" : "http";
            string host = _settingsService.GetSettings().WebAppHost;
            int port = _settingsService.GetSettings().WebAppPort;
            string url = $"{protocol}://{host}:{port}/api/v1/webhook/{CollectionProject.Id}/{TriggerModel.ActionName}?accessToken={_accessTokenService.GetAccessToken()}";

            return url;
        }

        private void OnOK()
        {
            // Closes the dialog with an Ok result of true; the cascading dialog instance must have
            // been supplied.
            MudDialog.Close(DialogResult.Ok(true));
        }
    }
}
