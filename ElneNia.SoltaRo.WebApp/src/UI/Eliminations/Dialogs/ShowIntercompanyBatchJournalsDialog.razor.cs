/*
 * Backs a MudBlazor dialog that shows a batch of intercompany journal entries handed in by its
 * opener, along with an action label and a count of ignored entries. The markup reads these
 * parameters. The code-behind only reports initialization errors through the notification service
 * and closes the dialog as cancelled.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.Journals.ViewModel;

namespace ElneNia.SoltaRo.WebApp.UI.Eliminations.Dialogs
{
    public partial class ShowIntercompanyBatchJournalsDialog : ComponentBase
    {
        #region Parameters
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        [Parameter]
        public List<JournalEntryBatchUpdateItemViewModel> BatchJournals { get; set; }

        [Parameter]
        public string Action { get; set; }

        [Parameter]
        public int IgnoredEntries { get; set; }

        #endregion

        #region Injections

        [Inject] private IUserNotifyService _notificationService { get; set; } = null!;

        #endregion

        #region Event Handling

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Closes the dialog through the cascaded instance, so the opener's awaited result comes
        /// back as cancelled.
        /// </summary>
        private void OnCancel()
        {
            MudDialog.Cancel();
        }

        #endregion
    }
}
