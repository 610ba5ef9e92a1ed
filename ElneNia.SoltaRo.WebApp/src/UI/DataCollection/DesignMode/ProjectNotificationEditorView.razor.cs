/*
 * Code-behind for a Blazor editor that configures one automation task whose action is a
 * notification. Each time parameters are set, it casts the task's action to NotificationAction,
 * and the distributor helpers then add or remove IDs in that action's DestinationTypes list. The
 * trigger handlers change AutomationTask.Triggers in place: they add a new schedule, webhook or
 * form-status trigger, open a MudBlazor dialog to edit one, or remove one after the user confirms.
 * Each trigger handler calls StateHasChanged so the view re-renders, and sends any exception to
 * the injected user notification service instead of letting it propagate.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.WebHookTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode.TriggerViews;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution.DistributionEditors;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode
{
    public partial class ProjectNotificationEditorView
    {
        public bool PillMode { get; set; } = true;

        [Parameter]
        public DataCollectionProjectModelRw CollectionProject { get; set; }
        [Parameter]
        public AutomationTaskModel AutomationTask { get; set; }
        [Parameter]
        public Services.Editing.JobEditItem JobEditItem { get; set; }
        /// <summary>
        /// Not a parameter; it is derived from AutomationTask in OnParametersSet and shares the
        /// same action object, so edits made through it change the task.
        /// </summary>
        public NotificationAction NotificationAction { get; set; }

        [Inject]
        private IDialogService _dialogService { get; set; }
        [Inject]
        private IDistributorRepositoryService _distributorRepositoryService { get; set; }
        [Inject]
        private IUserNotifyService _notificationService { get; set; }


        protected override void OnParametersSet()
        {
            // Runs again whenever the parent supplies new parameters, so this always follows the
            // current task; the as-cast leaves it null when the action is not a
            // NotificationAction, and the distributor helpers need it to be non-null.
            NotificationAction = AutomationTask.ActionModel as NotificationAction;
            base.OnParametersSet();
        }

        /// <summary>
        /// Matches the whole distributor ID string against the destination list.
        /// </summary>
        private bool HasDistributor(string distributorID)
        {
            return NotificationAction.DestinationTypes.Contains(distributorID);
        }

        /// <summary>
        /// Keeps the list free of duplicates: turning on an ID that is already present, or turning
        /// off one that is absent, leaves the list unchanged. For example, SetDistributor("x",
        /// true) twice adds "x" once.
        /// </summary>
        private void SetDistributor(string distributorID, bool value)
        {
            if (value && HasDistributor(distributorID) is false)
            {
                NotificationAction.DestinationTypes.Add(distributorID);
            }
            else if (value is false && HasDistributor(distributorID))
            {
                NotificationAction.DestinationTypes.Remove(distributorID);
            }
        }

        private void AddScheduleTrigger()
        {
            try
            {
                // Starts from an empty save model, so the new trigger has that model's defaults
                // until the user edits it through EditTrigger.
                AutomationTask.Triggers.Add(new ScheduleTrigger(new ScheduleTriggerSaveModel() { }));
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }
        private void AddWebhookTrigger()
        {
            try
            {
                AutomationTask.Triggers.Add(new WebHookTrigger(new WebHookTriggerSaveModel() { }));
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }
        private void AddFormStatusTrigger()
        {
            try
            {
                AutomationTask.Triggers.Add(new FormStatusTrigger(new FormStatusTriggerSaveModel() { }));

                StateHasChanged();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Picks the editor dialog by the trigger's concrete type; any other trigger type opens no
        /// dialog but the view still re-renders. Awaiting Result waits until the dialog closes, and
        /// its return value is ignored.
        /// </summary>
        private async Task EditTrigger(Plugin.Common.Application.DataCollection.IDataCollectionTrigger triggerModel)
        {
            try
            {
                if (triggerModel is FormStatusTrigger statusTrigger)
                {
                    await _dialogService.Show<FormStatusTriggerEditorView>(
                       "Edit Form Status Trigger",
                       new DialogParameters()
                       {
                           ["CollectionProject"] = CollectionProject,
                           ["TriggerModel"] = statusTrigger
                       },
                       new DialogOptions()
                       {
                           MaxWidth = MaxWidth.Large,
                           Position = DialogPosition.Center,
                           CloseOnEscapeKey = true
                       }).Result;
                }
                else if (triggerModel is ScheduleTrigger scheduleTrigger)
                {
                    await _dialogService.Show<ScheduleTriggerEditorView>(
                        "Edit Scheduler Trigger",
                        new DialogParameters()
                        {
                            ["CollectionProject"] = CollectionProject,
                            ["TriggerModel"] = scheduleTrigger
                        },
                        new DialogOptions()
                        {
                            MaxWidth = MaxWidth.Large,
                            Position = DialogPosition.Center,
                            CloseOnEscapeKey = true
                        }).Result;
                }
                else if (triggerModel is WebHookTrigger webhookTrigger)
                {
                    await _dialogService.Show<WebHookTriggerEditorView>(
                         "Edit WebHook Trigger",
                         new DialogParameters()
                         {
                             ["CollectionProject"] = CollectionProject,
                             ["TriggerModel"] = webhookTrigger
                         },
                         new DialogOptions()
                         {
                             MaxWidth = MaxWidth.Large,
                             Position = DialogPosition.Center,
                             CloseOnEscapeKey = true
                         }).Result;
                }
                // Re-renders after the dialog closes so the view shows the trigger's current
                // state.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        private async Task RemoveTrigger(Plugin.Common.Application.DataCollection.IDataCollectionTrigger triggerModel)
        {
            try
            {
                // The user must confirm before anything is removed; a cancel leaves the trigger
                // list untouched.
                var userConfirmation = await _notificationService.ShowConfirm("Delete Trigger", "Are you sure that you want to delete this trigger?");

                if (userConfirmation is false)
                {
                    return;
                }

                // The list removes the first entry equal to the given trigger; if none matches,
                // nothing changes and no error is raised.
                AutomationTask.Triggers.Remove(triggerModel);
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }
    }
}
