/*
 * Renders the editor for one data collection campaign, loads its job through the edit service, and
 * swaps sub-editors by a path string. OnInitializedAsync subscribes to the edit service's
 * OnPropertiesUpdated, calls CloseAll(true), then opens the job for CampaignId, and Dispose
 * removes the subscription. RenderEditor builds a header, a menu bar, the screen chosen by
 * ActiveItem, and a save/discard footer. Navigate is the only place in this class that sets
 * ActiveItem and requests a re-render. Save, discard, close and new-export all go through the edit
 * service or the project model, and each reports exceptions through the notification service.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Web.Common.UI;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Export;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode;

public class ProjectDesignView : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the message templates used when a built-in notification task has to be created.
    /// </summary>
    [Inject]
    private IMessageTemplateRepositoryService messageTemplateRepositoryService { get; set; }
    [Inject]
    private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; }
    [Inject]
    private IUserEditContributionProjectService _userEditContributionProjectService { get; set; }
    [Inject]
    private IDataCollectionDatabaseServiceRw DatabaseServiceRw { get; set; }
    [Inject]
    private IUserNotifyService _notificationService { get; set; }
    [Parameter]
    public string CampaignId { get; set; }
    [Parameter]
    public string CampaignName { get; set; }
    /// <summary>
    /// Invoked only after CloseJob reports success; the null-conditional calls make both callbacks
    /// optional.
    /// </summary>
    [Parameter]
    public Action CloseProject { get; set; }
    [Parameter]
    public Action SwitchToDashboard { get; set; }
    /// <summary>
    /// Stays null until OpenJob completes in OnInitializedAsync, and BuildRenderTree renders
    /// nothing while it is null.
    /// </summary>
    public JobEditItem JobEditItem { get; set; }
    /// <summary>
    /// Read from JobEditItem on every access rather than stored, so it always reflects the current
    /// JobEditItem, including after a discard reopens the job; it requires JobEditItem to be set.
    /// </summary>
    public DataCollectionProjectModelRw CollectionProject => JobEditItem.GetJob<DataCollectionProjectModelRw>();
    /// <summary>
    /// Each of these six properties calls GetOrCreateBuiltinNotification on every read, with a
    /// fixed key that equals the suffix of the matching "notification." menu path, e.g.
    /// "notification.approver_reminder" uses "approver_reminder".
    /// </summary>
    public AutomationTaskModel NotificationApproverInvitation => CollectionProject.GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "approver_invitation");
    public AutomationTaskModel NotificationApproverReminder => CollectionProject.GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "approver_reminder");
    public AutomationTaskModel NotificationApproverWorkflow => CollectionProject.GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "approver_workflow");
    public AutomationTaskModel NotificationContributorInvitation => CollectionProject.GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "contributor_invitation");
    public AutomationTaskModel NotificationContributorReminder => CollectionProject.GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "contributor_reminder");
    public AutomationTaskModel NotificationContributorWorkflow => CollectionProject.GetOrCreateBuiltinNotification(messageTemplateRepositoryService, "contributor_workflow");

    /// <summary>
    /// Builds a new list on every read: only tasks whose ActionModel is an ExportAction, sorted by
    /// Name. RenderEditor reads it separately for the separator test, the menu loop and the export
    /// screen lookup.
    /// </summary>
    public List<AutomationTaskModel> ExportAutomationTasks => CollectionProject.AutomationTasks.Where(x => x.ActionModel is ExportAction).OrderBy(x => x.Name).ToList();
    public AutomationTaskModel ActiveAutomationTask { get; set; }
    /// <summary>
    /// These texts are passed as the Title parameter of the notification editor for the matching
    /// built-in task.
    /// </summary>
    public const string BuiltInNotification_ApproverInvitationTitle = "This task sends invitations to all Approvers in the Contribution Campaign, at the scheduled start time or when executed from the Campaign Dashboard.";
    public const string BuiltInNotification_ApproverReminderTitle = "This task sends reminders to all Approvers who have pending forms that require approval, at scheduled intervals or when executed from the Campaign Dashboard.";
    public const string BuiltInNotification_ApproverWorkflowTitle = "This task sends notifications to Approvers when a form has been submitted for approval or recalled by the Contributor.";
    public const string BuiltInNotification_ContributorInvitationTitle = "This tasks sends invitations to all Contributors in the Contribution Campaign, at the scheduled start time or when executed from the Campaign Dashboard.";
    public const string BuiltInNotification_ContributorReminderTitle = "This task sends reminders to all Contributors who have pending forms that require submission, at scheduled intervals or when executed from the Campaign Dashboard.";
    public const string BuiltInNotification_ContributorWorkflowTitle = "This task sends a notification to a Contributor when their submitted form has been approved or rejected by an Approver.";

    /// <summary>
    /// Hosts the whole editor as the ChildContent of the Error component, and produces no output
    /// before the job has loaded.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (JobEditItem == null)
            return;

        builder.OpenComponent<Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderEditor);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match output between renders; a new
    /// element needs its own unused number within this builder.
    /// </summary>
    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "datacollection-editor");
        // Keyed on PillCacheKey, so when that value changes between renders Blazor throws away and
        // rebuilds the whole editor subtree instead of diffing it.
        builder.SetKey(JobEditItem.PillCacheKey);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "data-collection-header");

        // header with back arrow, title and close buttons
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "browse-header");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "header-back");
        builder.OpenElement(8, "i");
        builder.AddAttribute(9, "class", "fa fas fa-arrow-left");
        // The back arrow behaves the same as "Close & Return": it closes the job without switching
        // to the dashboard.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCloseEditor(false)));
        builder.AddAttribute(11, "title", "Return to Campaign List");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "header-title");
        builder.AddContent(14, CampaignName);
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "header-actions");

        builder.OpenComponent<TelerikButton>(17);
        builder.AddComponentParameter(18, "Class", "header-button");
        // Passing true makes OnCloseEditor invoke SwitchToDashboard instead of CloseProject once
        // the job has closed.
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCloseEditor(true)));
        builder.AddComponentParameter(20, "Rounded", "full");
        builder.AddComponentParameter(21, "FillMode", "outline");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(content => content.AddContent(23, "Switch to Dashboard")));
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(24);
        builder.AddComponentParameter(25, "Class", "header-button");
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCloseEditor(false)));
        builder.AddComponentParameter(27, "Rounded", "full");
        builder.AddComponentParameter(28, "FillMode", "outline");
        // Added as markup, so the entity shows up as a single ampersand.
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(30, "Close &amp; Return")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // menu bar
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "project-menu-bar");

        builder.OpenElement(33, "div");
        // When this item is not active the class ends in a trailing space, e.g. ActiveItem
        // "configuration" gives "project-menu-item " here.
        builder.AddAttribute(34, "class", "project-menu-item " + (ActiveItem == "distributionjob" ? "selected" : ""));
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("distributionjob")));
        builder.AddContent(36, "Create Forms");
        builder.CloseElement();

        builder.AddMarkupContent(37, "<i class=\"fa far fa-pipe\"></i>");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "project-menu-item " + (ActiveItem == "inputforms" ? "selected" : ""));
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("inputforms")));
        builder.AddContent(41, "Assign Forms");
        builder.CloseElement();

        builder.AddMarkupContent(42, "<i class=\"fa far fa-pipe\"></i>");

        builder.OpenComponent<TelerikDropDownButton>(43);
        // The dropdown is marked selected when any notification path is active, not just one
        // particular one.
        builder.AddComponentParameter(44, "Class", ActiveItem.StartsWith("notification.") ? "project-menu-item selected" : "project-menu-item");
        builder.AddComponentParameter(45, "FillMode", "flat");
        builder.AddAttribute(46, "DropDownButtonContent", (RenderFragment)(content => content.AddContent(47, "Notifications")));
        builder.AddAttribute(48, "DropDownButtonItems", (RenderFragment)(items =>
        {
            // Approver notification entries appear only when the project requires approvals; the
            // contributor entries are always listed.
            if (CollectionProject.Options.RequireApprovals)
            {
                // Each RenderMenuItem call opens its own region at the sequence given here, so the
                // item's inner numbering starting at 0 does not clash with this builder's numbers.
                RenderMenuItem(items, 49, "notification.approver_invitation", "fa-envelope", "Approver Invitation");
                RenderMenuItem(items, 50, "notification.approver_reminder", "fa-envelope", "Approver Reminder");
                RenderMenuItem(items, 51, "notification.approver_workflow", "fa-envelope", "Approver Workflow");
            }
            RenderMenuItem(items, 52, "notification.contributor_invitation", "fa-envelope", "Contributor Invitation");
            RenderMenuItem(items, 53, "notification.contributor_reminder", "fa-envelope", "Contributor Reminder");
            RenderMenuItem(items, 54, "notification.contributor_workflow", "fa-envelope", "Contribution Workflow");
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(55, "<i class=\"fa far fa-pipe\"></i>");

        builder.OpenComponent<TelerikDropDownButton>(56);
        builder.AddComponentParameter(57, "Class", ActiveItem.StartsWith("export.") ? "project-menu-item selected" : "project-menu-item");
        builder.AddComponentParameter(58, "FillMode", "flat");
        builder.AddAttribute(59, "DropDownButtonContent", (RenderFragment)(content => content.AddContent(60, "Exports")));
        builder.AddAttribute(61, "DropDownButtonItems", (RenderFragment)(items =>
        {
            items.OpenComponent<DropDownButtonItem>(62);
            items.AddComponentParameter(63, "Class", "notification-menu-item");
            // InvokeAsync starts OnNewExport without awaiting it, so the click handler returns
            // while the name prompt is still open.
            items.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { InvokeAsync(OnNewExport); }));
            items.AddAttribute(65, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(66, "<i class=\"fa far fa-database\"></i>");
                content.AddMarkupContent(67, "<div class=\"k-button-text\"><label>New Export...</label></div>");
            }));
            items.CloseComponent();

            // The separator is drawn only when at least one export task exists to list below "New
            // Export...".
            if (ExportAutomationTasks.Any())
            {
                items.OpenComponent<DropDownButtonItem>(68);
                items.AddComponentParameter(69, "Class", "k-separator");
                items.AddAttribute(70, "ChildContent", (RenderFragment)(content => content.AddContent(71, "-")));
                items.CloseComponent();
            }

            // Every iteration reuses sequence 72; the region that RenderMenuItem opens keeps each
            // item's inner numbering separate.
            foreach (AutomationTaskModel exportTask in ExportAutomationTasks)
            {
                // The path carries the task Id, e.g. Id "abc" gives "export.abc", which the export
                // screen branch below takes apart again.
                RenderMenuItem(items, 72, "export." + exportTask.Id, "fa-database", exportTask.Name);
            }
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(73, "<i class=\"fa far fa-pipe\"></i>");

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "project-menu-item " + (ActiveItem == "configuration" ? "selected" : ""));
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate("configuration")));
        builder.AddContent(77, "Options");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // active screen
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "datacollection-projectview-container");
        // Exact string matches select the screen; an ActiveItem that matches none of the branches
        // leaves the container empty.
        if (ActiveItem == "configuration")
        {
            builder.OpenComponent<ProjectConfigurationView>(80);
            builder.AddComponentParameter(81, "CollectionProject", CollectionProject);
            builder.CloseComponent();
        }
        else if (ActiveItem == "distributionjob")
        {
            builder.OpenComponent<ProjectJobView>(82);
            builder.AddComponentParameter(83, "JobEditItem", JobEditItem);
            builder.AddComponentParameter(84, "Job", (JobModelRw)CollectionProject.DistributionJob);
            // Keyed on UniqueId, so a different value from the previous render gives a new
            // ProjectJobView instance instead of updating the existing one.
            builder.SetKey(JobEditItem.UniqueId);
            builder.CloseComponent();
        }
        else if (ActiveItem == "inputforms")
        {
            builder.OpenComponent<ProjectFormsView>(85);
            builder.AddComponentParameter(86, "CollectionProject", CollectionProject);
            builder.CloseComponent();
        }
        else if (ActiveItem == "notification.approver_invitation")
        {
            RenderNotificationEditor(builder, 87, NotificationApproverInvitation, "Approver Invitation", BuiltInNotification_ApproverInvitationTitle);
        }
        else if (ActiveItem == "notification.approver_reminder")
        {
            RenderNotificationEditor(builder, 88, NotificationApproverReminder, "Approver Reminder", BuiltInNotification_ApproverReminderTitle);
        }
        else if (ActiveItem == "notification.approver_workflow")
        {
            RenderNotificationEditor(builder, 89, NotificationApproverWorkflow, "Approver Workflow", BuiltInNotification_ApproverWorkflowTitle);
        }
        else if (ActiveItem == "notification.contributor_invitation")
        {
            RenderNotificationEditor(builder, 90, NotificationContributorInvitation, "Contributor Invitation", BuiltInNotification_ContributorInvitationTitle);
        }
        else if (ActiveItem == "notification.contributor_reminder")
        {
            RenderNotificationEditor(builder, 91, NotificationContributorReminder, "Contributor Reminder", BuiltInNotification_ContributorReminderTitle);
        }
        else if (ActiveItem == "notification.contributor_workflow")
        {
            RenderNotificationEditor(builder, 92, NotificationContributorWorkflow, "Contributor Workflow", BuiltInNotification_ContributorWorkflowTitle);
        }
        else if (ActiveItem.StartsWith("export."))
        {
            // Replace removes every "export." occurrence, e.g. "export.abc" becomes "abc"; if no
            // current export task has that Id, FirstOrDefault passes null as AutomationTask.
            AutomationTaskModel exportTask = ExportAutomationTasks.FirstOrDefault(x => x.Id == ActiveItem.Replace("export.", ""));
            builder.OpenComponent<ProjectExportEditorView>(93);
            builder.AddComponentParameter(94, "JobEditItem", JobEditItem);
            builder.AddComponentParameter(95, "CollectionProject", CollectionProject);
            builder.AddComponentParameter(96, "AutomationTask", exportTask);
            // The lambda captures this exportTask, so the delete callback removes exactly the
            // instance that was found for the active path.
            builder.AddComponentParameter(97, "OnDeleteAutomationTask", new Func<Task>(() => OnDeleteAutomationTask(exportTask)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // footer with discard and save
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "datacollection-projectview-footer");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "footer-btns");

        builder.OpenComponent<TelerikButton>(102);
        builder.AddComponentParameter(103, "Class", "save-button");
        // Both footer buttons are enabled only while JobEditItem reports unsaved changes.
        builder.AddComponentParameter(104, "Enabled", JobEditItem.IsDirty);
        builder.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDiscardChanges()));
        builder.AddComponentParameter(106, "Title", "Discard Changes");
        builder.AddComponentParameter(107, "FillMode", "flat");
        builder.AddComponentParameter(108, "Rounded", "lg");
        builder.AddComponentParameter(109, "Size", "lg");
        builder.AddAttribute(110, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(111, "<i class=\"fa far fa-trash-undo\"></i>");
            content.AddMarkupContent(112, "<span>Discard Changes</span>");
        }));
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(113);
        builder.AddComponentParameter(114, "Class", "save-button");
        builder.AddComponentParameter(115, "Enabled", JobEditItem.IsDirty);
        // OnSaveJob is synchronous, so the click handler finishes as soon as SaveJob returns.
        builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveJob));
        builder.AddComponentParameter(117, "Title", "Save Changes");
        builder.AddComponentParameter(118, "FillMode", "flat");
        builder.AddComponentParameter(119, "Rounded", "lg");
        builder.AddComponentParameter(120, "Size", "lg");
        builder.AddAttribute(121, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(122, "<i class=\"fa far fa-floppy-disk\"></i>");
            content.AddMarkupContent(123, "<span>Save Changes</span>");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one dropdown entry that navigates to path when clicked and is marked selected when
    /// path equals ActiveItem. Otherwise the class has a leading space.
    /// </summary>
    private void RenderMenuItem(RenderTreeBuilder builder, int sequence, string path, string iconClass, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DropDownButtonItem>(0);
        builder.AddComponentParameter(1, "Class", ActiveItem == path ? "selected notification-menu-item" : " notification-menu-item");
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigate(path)));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            // The icon class is spliced into raw markup, while the label below goes through
            // AddContent and is rendered as text, so user-typed export names show up as literal
            // text.
            content.AddMarkupContent(4, "<i class=\"fa far " + iconClass + "\"></i>");
            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "k-button-text");
            content.OpenElement(7, "label");
            content.AddContent(8, label);
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps ProjectNotificationSlimEditorView in a region, so the six call sites can each pass
    /// their own outer sequence (87 to 92) and share the inner numbering 0 to 5.
    /// </summary>
    private void RenderNotificationEditor(RenderTreeBuilder builder, int sequence, AutomationTaskModel automationTask, string name, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ProjectNotificationSlimEditorView>(0);
        builder.AddComponentParameter(1, "JobEditItem", JobEditItem);
        builder.AddComponentParameter(2, "CollectionProject", CollectionProject);
        builder.AddComponentParameter(3, "AutomationTask", automationTask);
        builder.AddComponentParameter(4, "Name", name);
        builder.AddComponentParameter(5, "Title", title);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the awaits, so property updates raised while the job opens already
        // trigger a re-render; Dispose removes this handler.
        _userEditContributionProjectService.OnPropertiesUpdated += OnEditServiceUpdated;

        // The same CloseAll(true) then OpenJob sequence is repeated in OnDiscardChanges to reload
        // the campaign.
        await _userEditContributionProjectService.CloseAll(true);
        JobEditItem = await _userEditContributionProjectService.OpenJob(CampaignId);

        // JobEditItem is only set at this point, so any render that happens before OpenJob
        // completes renders nothing.
        await Navigate("distributionjob");

        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Changes only the in-memory project model; nothing here saves the removal. Navigating away
    /// afterwards means the export branch no longer looks up the removed task's Id.
    /// </summary>
    private async Task OnDeleteAutomationTask(AutomationTaskModel exportTask)
    {
        CollectionProject.AutomationTasks.Remove(exportTask);
        await Navigate("distributionjob");

    }

    /// <summary>
    /// Leaves the editor in place when CloseJob returns false. Otherwise it hands control back to
    /// the parent through one of the two callbacks, and errors from either step are shown as
    /// notifications.
    /// </summary>
    public async Task OnCloseEditor(bool switchToDashboard)
    {
        try
        {
            bool result = await _userEditContributionProjectService.CloseJob(JobEditItem);
            if (!result)
                return;

            if (switchToDashboard)
            {
                SwitchToDashboard?.Invoke();
            }
            else
            {
                CloseProject?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, even if the service raises
    /// the event from another thread.
    /// </summary>
    void OnEditServiceUpdated() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Holds one of "distributionjob", "inputforms", "configuration", "notification.&lt;key&gt;" or
    /// "export.&lt;task Id&gt;"; the menu highlighting and the screen selection both compare
    /// against it.
    /// </summary>
    public string ActiveItem { get; set; } = "distributionjob";

    /// <summary>
    /// A null or empty path is ignored. Otherwise it sets ActiveItem, queues a re-render, and
    /// returns a completed Task, so awaiting it never suspends.
    /// </summary>
    public Task Navigate(string path)
    {
        if (string.IsNullOrEmpty(path))
            return Task.CompletedTask;

        ActiveItem = path;
        StateHasChanged();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks for a name, and an empty or cancelled answer (null or "") creates nothing. Otherwise
    /// CreateExportTask adds the task, and navigating to its "export." path opens its editor; the
    /// next render also lists it in the Exports menu.
    /// </summary>
    private async Task OnNewExport()
    {
        try
        {
            string newFormName = await _notificationService.ShowPrompt("New Export", "Export Name", "", false, null);
            if (string.IsNullOrEmpty(newFormName))
                return;

            AutomationTaskModel exportTask = CollectionProject.CreateExportTask(newFormName);
            await Navigate("export." + exportTask.Id);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private void OnSaveJob()
    {
        try
        {
            // Copies the name from JobEditItem.Job onto the project's DistributionJob before
            // saving, so both carry the same name.
            CollectionProject.DistributionJob.Name = JobEditItem.Job.Name;
            // SaveJob runs synchronously, so errors it raises reach this catch block.
            _userEditContributionProjectService.SaveJob(JobEditItem);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// Throws away unsaved edits by closing everything and reopening the campaign's job from
    /// CampaignId, then shows the Options screen rather than the screen that was active.
    /// </summary>
    private async Task OnDiscardChanges()
    {
        try
        {
            await _userEditContributionProjectService.CloseAll(true);
            // Assigning a new JobEditItem also changes CollectionProject, because that property
            // reads from JobEditItem each time.
            JobEditItem = await _userEditContributionProjectService.OpenJob(CampaignId);

            // Navigate calls StateHasChanged, which re-renders the view with the reloaded job.
            await Navigate("configuration");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    public void Dispose()
    {
        // Removes the handler added in OnInitializedAsync, so the service no longer calls
        // StateHasChanged on this component after it is gone.
        _userEditContributionProjectService.OnPropertiesUpdated -= OnEditServiceUpdated;
    }

    public class BreadcrumbItem
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; }
        public string Screen { get; set; }
    }
}
