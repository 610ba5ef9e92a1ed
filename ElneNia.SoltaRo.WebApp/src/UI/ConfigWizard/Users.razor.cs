/*
 * Collects one administrator email, pre-filled from the first admin permission set. On save, it
 * switches authentication to native with that address, grants it admin and member rights in the
 * first workspace's settings, and then advances. OkToProceed gates saving, and the email warning
 * flag is its negation.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.Utils.Static;
using ElneNia.SoltaRo.Web.Common.UI.Notification;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard
{
    public partial class Users: WizardStepBase
    {
        [Inject] private IWorkspaceRepositoryService _workspaceRepositoryService { get; set; }

        [Inject] IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }

        [Inject] IUserNotifyService _notificationService { get; set; }

        public string EmailAddress { get; set; }

        public bool ShowEmailRequiredWarning => !OkToProceed;
        public bool ShowAuthenticateWarning { get; set; } = false;

        public bool OkToProceed => Utility.IsValidEmail(EmailAddress);

        protected override Task OnInitializedAsync()
        {
            var permissionSets = _authenticationRepositoryService.GetPermissionSets();

            // Takes the Name of the first permission set marked admin, or null when none is.
            EmailAddress = permissionSets.FirstOrDefault(x => x.IsAdmin)?.Name;

            return base.OnInitializedAsync();
        }

        private async Task SaveAndNavigate()
        {
            try
            {
                // The thrown message reaches the user through the catch below instead of escaping
                // the handler.
                if (OkToProceed == false)
                    throw new Exception("At least one user email address is required to proceed.");

                // Authentication is changed before the workspace update, so a later failure leaves
                // it changed while the wizard stays on this step.
                _authenticationRepositoryService.SetAuthenticationType(AuthenticationType.Native, EmailAddress);

                var settingsList = _workspaceRepositoryService.GetAllWorkspaceSettings();

                // Only the first workspace's settings are updated. An empty list throws here and
                // is reported like any other error.
                var settings = settingsList[0];
                settings.SetAdmin(EmailAddress, true);
                settings.SetMember(EmailAddress, true);

                _workspaceRepositoryService.SetWorkspaceSettings(settings);

                await NavigateToNextStep();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }


    }
}
