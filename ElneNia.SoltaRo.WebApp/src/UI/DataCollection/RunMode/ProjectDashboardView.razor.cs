/*
 * Drives the dashboard of a running data-collection campaign. It loads the campaign's project,
 * input forms, locks and contacts into view models and lets the user filter, select, reset, unlock
 * and act on those forms. Status changes and form resets go straight to the data-collection
 * service. Invitations, reminders and exports are fired as manual triggers on automation tasks of
 * the job opened in OnInitializedAsync. Form-status events update the existing view models in
 * place, while completion or cancel events for a generation run started here rebuild the whole
 * list; Dispose removes the three event subscriptions made at start.
 */
using Blazored.LocalStorage;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Authentication;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode.Model;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode;

public partial class ProjectDashboardView : ComponentBase, IDisposable
{
    /// <summary>
    /// Holds the execution ids of form-generation runs started from the regenerate dialog. A
    /// completion or cancel event is acted on only when its id is in this list, and the id is
    /// removed once handled.
    /// </summary>
    public List<string> _executionIds = [];

    [Inject]
    private IContributionAuthenticationService _contributionAuthenticationService { get; set; }

    [Inject]
    private IUserSession _userSession { get; set; }

    [Inject]
    private ITriggerRoutingService _triggerRoutingService { get; set; }

    [Inject]
    private IDataCollectionDatabaseServiceRw DataCollectionDatabaseServiceRw { get; set; }

    [Inject]
    private IUserEditContributionProjectService _userEditContributionProjectService { get; set; }

    [Inject]
    private ICustomerEventService _customerEventService { get; set; }

    [Inject]
    private IDialogService _dialogService { get; set; }

    [Inject]
    private IWorkspaceLocator _workspaceLocator { get; set; }

    [Inject]
    private ISettingsRepositoryService _settingsRepositoryService { get; set; }

    [Inject]
    private IJSRuntime _jsRuntime { get; set; }

    [Inject]
    private IContactService _contactService { get; set; }

    [Inject]
    private IDataCollectionService _dataCollectionService { get; set; }

    [Inject]
    private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }


    [Parameter]
    public string CampaignId { get; set; }


    [Parameter]
    public string CampaignName { get; set; }

    /// <summary>
    /// The null! initializer only suppresses the nullable warning; it gives these callbacks no
    /// value.
    /// </summary>
    [Parameter] public Action CloseProject { get; set; } = null!;
    [Parameter] public Action SwitchToEdit { get; set; } = null!;

    /// <summary>
    /// Reloaded from the repository in OnParametersSet and after each status change, so
    /// ProjectStatus shows the stored state.
    /// </summary>
    public Project? CollectionRunProject { get; set; } = null!;

    /// <summary>
    /// Set by OpenJob in OnInitializedAsync. CollectionProject reads its job, so
    /// ExportAutomationTasks and the invitation and reminder handlers depend on that call having
    /// completed.
    /// </summary>
    public JobEditItem JobEditItem { get; set; }
    public DataCollectionProjectModelRw CollectionProject => JobEditItem.GetJob<DataCollectionProjectModelRw>();

    public InputForm? ActiveInputForm { get; set; }

    /// <summary>
    /// OnParametersSet replaces this list with new view models, while Refresh keeps the same
    /// objects and updates each one through RefreshState.
    /// </summary>
    public List<RunInputFormViewModel> InputForms { get; set; } = null!;

    /// <summary>
    /// Recomputed on every read, so each access runs the filter again and, for a non-empty filter,
    /// builds a new list.
    /// </summary>
    public List<RunInputFormViewModel> InputFormsFiltered
    {
        get { return GetFilteredInputForms(); }
    }
    /// <summary>
    /// Checks every form, not only the filtered ones, so a selection hidden by the current filter
    /// still counts.
    /// </summary>
    public bool HasSelection => InputForms.Any(x => x.IsSelected);

    private string _treeSearchFilter;
    public string TreeSearchFilter
    {
        get { return _treeSearchFilter; }
        set { _treeSearchFilter = value; }
    }

    /// <summary>
    /// The getter and setter both work on the filtered list only, so ticking select-all while a
    /// filter is active selects only the matching forms. When the filtered list is empty, All
    /// returns true.
    /// </summary>
    public bool IsAllSelected
    {
        get
        {
            return InputFormsFiltered.All(x => x.IsSelected);
        }
        set
        {
            InputFormsFiltered.ForEach(x => x.IsSelected = value);
        }
    }
    /// <summary>
    /// True only when some but not all of the filtered forms are selected: 2 of 5 selected gives
    /// true, 5 of 5 gives false and 0 of 5 gives false. Assignments are ignored because the value
    /// is always derived from the selection.
    /// </summary>
    public bool IsSomeSelected
    {
        get
        {
            if (!IsAllSelected)
            {
                return InputFormsFiltered.Any(x => x.IsSelected);
            }
            return false;
        }
        set { }
    }

    /// <summary>
    /// Set in OnParametersSet from all forms regardless of status. The invitation confirmation
    /// texts show these values.
    /// </summary>
    public int InvitationApproverCount { get; set; }
    public int InvitationContributorCount { get; set; }
    // Only forms currently waiting on approvers contribute to the reminder count. Counted from the
    // forms as they now stand, so a Refresh after a status change counts anew.
    public int ReminderApproverCount => InputForms.Where(x => x.InputForm.BelongsToApprover)
        .SelectMany(inputForm => inputForm.InputForm.ApproverIds)
        .Distinct().Count();
    /// <summary>
    /// Counts distinct contact ids among forms that are currently with a contributor, so two such
    /// forms for the same contact count once.
    /// </summary>
    public int ReminderContributorCount =>
        InputForms.Where(x => x.InputForm.BelongsToContributor)
            .Select(inputForm => inputForm.InputForm.ContactId).Distinct().Count();

    /// <summary>
    /// These flags, together with ActiveInputForm, choose which detail view is open; OnCloseView
    /// clears all three.
    /// </summary>
    public bool ShowActivityScreen { get; set; }
    public bool ShowCustomMessageScreen { get; set; }

    /// <summary>
    /// Rebuilt on each read from the job's automation tasks. It keeps only the tasks whose action
    /// is an ExportAction, sorted by name.
    /// </summary>
    public List<AutomationTaskModel> ExportAutomationTasks =>
        CollectionProject.AutomationTasks
            .Where(x => x.ActionModel is ExportAction)
            .OrderBy(x => x.Name)
            .ToList();

    /// <summary>
    /// Gives the percentage of approved forms using integer division, which rounds down: 2 approved
    /// of 3 gives 200 / 3 = 66. With no forms it returns 0 instead of dividing by zero.
    /// </summary>
    public int ProgressCalc
    {
        get
        {
            if (InputForms.Count <= 0) return 0;
            return (100 * InputForms.Count(x => x.InputForm.IsApproved)) / InputForms.Count;
        }
    }

    /// <summary>
    /// Subscriptions are made before the awaited OpenJob, so an event can arrive before JobEditItem
    /// is set. Cancel is wired to the same handler as complete, so both end a tracked execution in
    /// the same way. A failed license check only shows an error; loading still continues.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _dataCollectionService.OnFormStatusChanged += DataCollectionServiceOnOnFormStatusChanged;
        _customerEventService.OnStatusComplete += CustomerEventServiceOnOnStatusComplete;
        _customerEventService.OnStatusCancel += CustomerEventServiceOnOnStatusComplete;

        // CollectionProject and every trigger handler read the job returned here.
        JobEditItem = await _userEditContributionProjectService.OpenJob(CampaignId);

        var licenseInfo = _contributionAuthenticationService.GetContributionLicenseInfo();
        if (!licenseInfo.AllowAccess)
        {
            _notificationService.ShowError(
                new Exception(
                    "Too many contribution users are enabled in the Address Book. Contribution forms are unavailable to users."));
        }

        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Runs on whichever thread raises the event, so the re-render goes through InvokeAsync. Events
    /// for executions not started from this view are ignored. OnParametersSet is called directly so
    /// that forms produced by the generation run are reloaded along with their locks and contacts.
    /// </summary>
    private void CustomerEventServiceOnOnStatusComplete(string workspaceid, string executionid,
        string name)
    {
        try
        {
            if (!_executionIds.Contains(executionid)) return;
            OnParametersSet();
            _executionIds.Remove(executionid);
            InvokeAsync(StateHasChanged);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Rebuilds the view state from the repository. Contacts are keyed by id, and ToDictionary
    /// throws on a duplicate id; that exception is caught below and shown as an error. A form is
    /// marked locked when its id appears among the lock ids. Any exception leaves the previous
    /// InputForms in place.
    /// </summary>
    protected override void OnParametersSet()
    {
        try
        {
            CollectionRunProject = _dataCollectionRepositoryService.GetProject(CampaignId);
            var contacts = _contactService.GetContacts()
                .ToDictionary(x => x.Id, x => x);
            var locks = _dataCollectionRepositoryService.GetLocks(CampaignId)
                .Select(x => x.Id)
                .ToList();
            InputForms = _dataCollectionRepositoryService
                .GetInputForms(CampaignId)
                .Select(inputForm =>
                {
                    var isLocked = locks.Contains(inputForm.Id);
                    return new RunInputFormViewModel(
                        CampaignId, inputForm, isLocked, contacts, null
                    );
                }).ToList();

            // Distinct ids across all forms: approvers {a, b} on one form and {b, c} on another
            // give 3. Contributors are counted by each form's ContactId.
            InvitationApproverCount = InputForms.SelectMany(x => x.InputForm.ApproverIds).Distinct().Count();
            InvitationContributorCount = InputForms.Select(x => x.InputForm.ContactId).Distinct().Count();

            base.OnParametersSet();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Task.Run moves Refresh off the thread that raised the event, and Refresh then schedules the
    /// re-render through InvokeAsync.
    /// </summary>
    private void DataCollectionServiceOnOnFormStatusChanged()
    {
        Task.Run(Refresh);
    }

    private async Task OnShowActivityView()
    {
        try
        {
            ShowActivityScreen = true;
            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Only records which form's progress to show; OnCloseView clears it again.
    /// </summary>
    private Task OnShowFormProgressView(RunInputFormViewModel context)
    {
        try
        {
            ActiveInputForm = context.InputForm;
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }

        return Task.CompletedTask;
    }

    private void OnShowCustomNotificationView()
    {
        try
        {
            ShowCustomMessageScreen = true;
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Clears every detail view at once, which returns the user to the form list.
    /// </summary>
    private void OnCloseView()
    {
        try
        {
            ActiveInputForm = null;
            ShowCustomMessageScreen = false;
            ShowActivityScreen = false;
            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Updates the current view models in place. Each one receives its stored form looked up by id,
    /// or null when no stored form has that id, along with its current lock state. Forms that
    /// appear in the repository after the last OnParametersSet are not added here.
    /// </summary>
    private async Task Refresh()
    {
        try
        {
            var locks = _dataCollectionRepositoryService.GetLocks(CampaignId)
                .Select(x => x.Id)
                .ToList();
            var inputForms = _dataCollectionRepositoryService
                .GetInputForms(CampaignId)
                .ToDictionary(x => x.Id, x => x);
            foreach (var inputForm in InputForms)
            {
                inputForm.RefreshState(inputForms.GetValueOrDefault(inputForm.Id), locks.Contains(inputForm.Id));
            }

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// Returns early when the status is unchanged. Started, Paused and Stopped each need a
    /// confirmation, and any other value is applied without asking. The project is reloaded
    /// afterwards so the shown status matches the stored one.
    /// </summary>
    private async Task SetProjectStatus(ProjectStatusTypeEnum statusType)
    {
        try
        {
            if (CollectionRunProject.ProjectStatus == statusType) return; //no change
            if (statusType == ProjectStatusTypeEnum.Started)
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Project Status",
                        "Are you sure that you want to start this project?");
                if (!confirmed) return;
            }

            if (statusType == ProjectStatusTypeEnum.Paused)
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Project Status",
                        "Are you sure that you want to pause this project?");
                if (!confirmed) return;
            }

            if (statusType == ProjectStatusTypeEnum.Stopped)
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Project Status",
                        "Are you sure that you want to stop this project?");
                if (!confirmed) return;
            }

            _dataCollectionService.SetProjectStatus(CampaignId, statusType, _userSession.UserId);
            CollectionRunProject = _dataCollectionRepositoryService.GetProject(CampaignId);
            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// An empty filter returns InputForms itself rather than a copy. A "status:" prefix is matched
    /// case-insensitively: "Status:Approved" lowers to "status:approved" and becomes "approved".
    /// "inprogress" selects forms that are with a contributor. An unknown keyword falls through to
    /// the text search, which uses the whole string including "status:".
    /// </summary>
    private List<RunInputFormViewModel> GetFilteredInputForms()
    {
        if (string.IsNullOrEmpty(TreeSearchFilter)) return InputForms;
        if (TreeSearchFilter.ToLower().StartsWith("status:"))
        {
            var filter = TreeSearchFilter.ToLower().Replace("status:", "");
            if (filter == "nonstarted") return InputForms.Where(x => x.InputForm.IsNotStarted).ToList();
            if (filter == "inprogress") return InputForms.Where(x => x.InputForm.BelongsToContributor).ToList();
            if (filter == "submitted") return InputForms.Where(x => x.InputForm.IsSubmitted).ToList();
            if (filter == "rejected") return InputForms.Where(x => x.InputForm.IsRejected).ToList();
            if (filter == "approved") return InputForms.Where(x => x.InputForm.IsApproved).ToList();
        }

        // The text search matches the report, the contact name or the approver names, ignoring
        // case under the current culture.
        return InputForms.Where(x =>
        {
            return x.Report.Contains(TreeSearchFilter, StringComparison.CurrentCultureIgnoreCase) ||
                   x.ContactName.Contains(TreeSearchFilter, StringComparison.CurrentCultureIgnoreCase) ||
                   x.ApproverNames.Contains(TreeSearchFilter, StringComparison.CurrentCultureIgnoreCase);
        }).ToList();
    }

    /// <summary>
    /// Trims the input before storing it. A null input throws on Trim, and that exception is shown
    /// as an error.
    /// </summary>
    private Task SetSearchFilter(string input)
    {
        try
        {
            TreeSearchFilter = input.Trim();
            StateHasChanged();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Hands the dialog the job loaded from the database service, not the job held in JobEditItem.
    /// When the dialog is confirmed, the execution id is recorded so the completion handler reloads
    /// the list once generation ends. If result.Data is not CompleteEventArgs, the cast throws and
    /// the error is shown.
    /// </summary>
    private async Task OnRegenerateForms()
    {
        try
        {
            var projectModel = DataCollectionDatabaseServiceRw.GetJob(CampaignId) as DataCollectionProjectModelRw;

            var parameters = new DialogParameters();
            parameters.Add("CollectionProject", projectModel);
            IDialogReference dialog = await _dialogService.ShowAsync<RunProjectsDialog>("Generate Contribution Forms",
                parameters, new DialogOptions()
                {
                    FullWidth = true,
                    BackdropClick = true,
                    CloseOnEscapeKey = true
                });
            var result = await dialog.Result;
            if (result.Canceled) return;
            var arg = (RunProjectsDialog.CompleteEventArgs)result.Data;
            var executionId = arg.ExecutionId;
            if (!string.IsNullOrEmpty(executionId)) _executionIds.Add(executionId);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// When any forms are selected, only those are reset; when none are selected, every form is
    /// reset after a differently worded confirmation. The selection is copied with ToList before
    /// the confirmation is awaited.
    /// </summary>
    private async Task OnResetForms()
    {
        try
        {
            var selected = InputForms.Where(x => x.IsSelected).ToList();
            if (selected.Any())
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Reset Form",
                        $"Are you sure that you want to reset the selected {selected.Count} form(s)? All collected data for these forms will be deleted.");
                if (!confirmed) return;
            }
            else
            {
                selected = InputForms.ToList();
                var confirmed =
                    await _notificationService.ShowConfirm("Reset All Forms",
                        $"Are you sure that you want to reset all {selected.Count} form(s)? All collected data for these forms will be deleted.");
                if (!confirmed) return;
            }

            foreach (var o in selected)
            {
                _dataCollectionService.ResetForm(CampaignId, o.InputForm.Id, _userSession.UserId);
            }
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Looks up the automation task by a fixed name. If the job has no task with that name, the
    /// confirmation is still shown but nothing is triggered. The count in the message is the
    /// invitation count built from all forms.
    /// </summary>
    private async Task OnSendInvitations(bool approvers)
    {
        try
        {
            if (approvers)
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Send Approver Invitations",
                        $"Are you sure that you want to send invitations to {InvitationApproverCount} approver(s)?");
                if (!confirmed) return;
                var taskId = CollectionProject.AutomationTasks.FirstOrDefault(x => x.Name == "approver_invitation")
                    ?.Id;
                if (taskId != null)
                {
                    _triggerRoutingService.Trigger(new ManualTriggerStateInfo(CollectionProject.Id, taskId, _userSession.UserId));
                }
            }
            else
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Send Contributor Invitations",
                        $"Are you sure that you want to send invitations to {InvitationContributorCount} contributor(s)?");
                if (!confirmed) return;
                var taskId = CollectionProject.AutomationTasks
                    .FirstOrDefault(x => x.Name == "contributor_invitation")
                    ?.Id;
                if (taskId != null)
                {
                    _triggerRoutingService.Trigger(new ManualTriggerStateInfo(CollectionProject.Id, taskId, _userSession.UserId));
                }
            }
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Follows the same pattern as OnSendInvitations, but the message uses the reminder counts,
    /// which cover only forms currently waiting on approvers or contributors, and the task names
    /// are the reminder names.
    /// </summary>
    private async Task OnSendReminders(bool approvers)
    {
        try
        {
            if (approvers)
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Send Approver Reminders",
                        $"Are you sure that you want to send reminders to {ReminderApproverCount} approver(s)?");
                if (!confirmed) return;
                var taskId = CollectionProject.AutomationTasks.FirstOrDefault(x => x.Name == "approver_reminder")
                    ?.Id;
                if (taskId != null)
                {
                    _triggerRoutingService.Trigger(new ManualTriggerStateInfo(CollectionProject.Id, taskId, _userSession.UserId));
                }
            }
            else
            {
                var confirmed =
                    await _notificationService.ShowConfirm("Send Contributor Reminders",
                        $"Are you sure that you want to send reminders to {ReminderContributorCount} contributor(s)?");
                if (!confirmed) return;
                var taskId = CollectionProject.AutomationTasks
                    .FirstOrDefault(x => x.Name == "contributor_reminder")
                    ?.Id;
                if (taskId != null)
                {
                    _triggerRoutingService.Trigger(new ManualTriggerStateInfo(CollectionProject.Id, taskId, _userSession.UserId));
                }
            }
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Tasks whose action is not an ExportAction are ignored. The confirmation shows the plugin's
    /// export name for the matching ExportId, or the raw ExportType when no plugin export matches.
    /// </summary>
    private async Task RunExport(AutomationTaskModel exportTask)
    {
        try
        {
            if (exportTask.ActionModel is not ExportAction) return;
            var exportActionActionModel = (ExportAction)exportTask.ActionModel;
            // get export name
            var exportName = PluginFactoryService.GetPluginExportInfos()
                .FirstOrDefault(x => x.ExportId == exportActionActionModel.ExportType)?.ExportName ??
                             exportActionActionModel.ExportType;

            var confirmed =
                await _notificationService.ShowConfirm("Run Export", $"Are you sure that you want to run the export '{exportName}'?");
            if (!confirmed) return;

            _triggerRoutingService.Trigger(new ManualTriggerStateInfo(CollectionProject.Id, exportTask.Id, _userSession.UserId));
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Refreshes right after unlocking so the form's lock state updates without waiting for an
    /// event.
    /// </summary>
    private async Task OnUnlockForm(RunInputFormViewModel context)
    {
        try
        {
            _dataCollectionService.UnlockForm(CampaignId, context.InputForm.Id);
            await Refresh();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Resets only the given form, whatever the current selection is.
    /// </summary>
    private async Task OnResetForm(RunInputFormViewModel context)
    {
        try
        {
            var confirmed =
                await _notificationService.ShowConfirm("Reset Form",
                    "Are you sure that you want to reset this form? All collected data for the form will be deleted.");
            if (!confirmed) return;
            _dataCollectionService.ResetForm(CampaignId, context.InputForm.Id, _userSession.UserId);
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Removes exactly the handlers added in OnInitializedAsync, so the services stop calling into
    /// this component after it is disposed.
    /// </summary>
    public void Dispose()
    {
        _dataCollectionService.OnFormStatusChanged -= DataCollectionServiceOnOnFormStatusChanged;
        _customerEventService.OnStatusComplete -= CustomerEventServiceOnOnStatusComplete;
        _customerEventService.OnStatusCancel -= CustomerEventServiceOnOnStatusComplete;
    }
}
