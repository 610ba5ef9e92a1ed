/*
 * Edits one automation task's notification in a Blazor component. On each parameter set it pulls
 * the NotificationAction and the first schedule trigger and first form-status trigger out of
 * AutomationTask, then binds controls directly onto those objects, so every edit changes the
 * passed-in model in place. The subject and body are kept in the email distributor's property bag
 * under "EmailSubject" and "EmailMessage". A cron schedule is edited either as raw text checked
 * with Cronos or through a script-side widget that reports back through InvokeSetCron. One
 * DotNetObjectReference, created on first render, lets script call the JSInvokable methods, and
 * Dispose removes that registration.
 */
namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.DesignMode
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.FormStatusTrigger;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
    using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
    using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
    using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
    using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
    using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
    using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
    using ElneNia.SoltaRo.Web.Common.UI.Controls;
    using ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;
    using ElneNia.SoltaRo.Web.Common.Utils;
    using ElneNia.SoltaRo.WebApp.Services.Editing;
    using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
    using ElneNia.Utils.Static;
    using System;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;

    /// <summary>
    /// The markup is built by hand in BuildRenderTree. IDisposable lets Dispose remove the
    /// script-side registration when the component is torn down.
    /// </summary>
    public class ProjectNotificationSlimEditorView : ComponentBase, IDisposable
    {
        /// <summary>
        /// Only PillCacheKey is read. It is passed to VariablesView and to both PillEditors as
        /// their DistributionViewKey.
        /// </summary>
        [Parameter]
        public JobEditItem JobEditItem { get; set; }

        /// <summary>
        /// Only DistributionJob is read, and it is handed to VariablesView.
        /// </summary>
        [Parameter]
        public DataCollectionProjectModelRw CollectionProject { get; set; }

        /// <summary>
        /// Required. OnParametersSet dereferences it, and its ActionModel must be a
        /// NotificationAction, because otherwise the cast yields null and reading
        /// DistributorMetadata throws.
        /// </summary>
        [Parameter]
        public AutomationTaskModel AutomationTask { get; set; }

        /// <summary>
        /// Title of the ComponentSection that wraps the property list.
        /// </summary>
        [Parameter]
        public string Name { get; set; }

        /// <summary>
        /// Text shown in the first row of the trigger category.
        /// </summary>
        [Parameter]
        public string Title { get; set; }

        [Inject]
        private IMessageTemplateRepositoryService _messageTemplateRepositoryService { get; set; }

        [Inject]
        private IJSRuntime _jsRuntime { get; set; }

        [Inject]
        private MudBlazor.IDialogService _dialogService { get; set; }

        [Inject]
        private ElneNia.SoltaRo.Plugin.Common.Application.Storage.IDistributorRepositoryService _distributorRepositoryService { get; set; }

        [Inject]
        private ElneNia.SoltaRo.Web.Common.UI.Notification.IUserNotifyService _notificationService { get; set; }

        /// <summary>
        /// Null when the task has no ScheduleTrigger, in which case no schedule rows are rendered.
        /// </summary>
        public ScheduleTrigger ScheduleTriggerModel { get; set; }

        /// <summary>
        /// Its workflow checkboxes are rendered only when no schedule trigger is present.
        /// </summary>
        public FormStatusTrigger FormStatusTriggerModel { get; set; }

        public NotificationAction NotificationAction { get; set; }

        /// <summary>
        /// The email distributor's bag, fetched whether or not email is enabled. Both message
        /// editors read from it and write to it.
        /// </summary>
        public PropertyStorageBag DistributionStorageBag { get; set; }

        /// <summary>
        /// Maps the email distributor ID's membership in DestinationTypes to a bool. It reads false
        /// when NotificationAction is null.
        /// </summary>
        public bool SendViaEmail
        {
            get =>
                HasDistributor(EmailDistributor.DistributorID);
            set =>
                SetDistributor(EmailDistributor.DistributorID, value);
        }

        public bool SendViaTeams
        {
            get =>
                HasDistributor(TeamsDistributor.DistributorID);
            set =>
                SetDistributor(TeamsDistributor.DistributorID, value);
        }

        /// <summary>
        /// Each of the five Workflow properties maps one status's membership in StatusChangeTypes.
        /// They read false without a form-status trigger. The setters need that trigger to be
        /// non-null, and their checkboxes are rendered only in that case.
        /// </summary>
        public bool WorkflowSubmitted
        {
            get =>
                HasWorkflow(FormStatusChangeTypeEnum.SUBMITTED);
            set =>
                SetWorkflow(FormStatusChangeTypeEnum.SUBMITTED, value);
        }

        public bool WorkflowApproved
        {
            get =>
                HasWorkflow(FormStatusChangeTypeEnum.APPROVED);
            set =>
                SetWorkflow(FormStatusChangeTypeEnum.APPROVED, value);
        }

        public bool WorkflowRejected
        {
            get =>
                HasWorkflow(FormStatusChangeTypeEnum.REJECTED);
            set =>
                SetWorkflow(FormStatusChangeTypeEnum.REJECTED, value);
        }

        public bool WorkflowSubmissionRecalled
        {
            get =>
                HasWorkflow(FormStatusChangeTypeEnum.SUBMISSION_RECALLED);
            set =>
                SetWorkflow(FormStatusChangeTypeEnum.SUBMISSION_RECALLED, value);
        }

        public bool WorkflowApprovalRecalled
        {
            get =>
                HasWorkflow(FormStatusChangeTypeEnum.APPROVAL_RECALLED);
            set =>
                SetWorkflow(FormStatusChangeTypeEnum.APPROVAL_RECALLED, value);
        }

        /// <summary>
        /// Shared state: VariablesView changes it through PillModeChanged, and the body PillEditor
        /// receives it.
        /// </summary>
        public bool PillMode { get; set; } = true;

        /// <summary>
        /// Set only by ValidateCronSyntax. It chooses between the check and cross icons in advanced
        /// cron mode.
        /// </summary>
        public bool FrequencyValid { get; set; }

        /// <summary>
        /// One id per component instance. It is given to the body editor and is the key under which
        /// the reference is registered with script and later removed.
        /// </summary>
        private string _editorInstanceId = ElneNia.Utils.Static.Utility.CreateId();

        /// <summary>
        /// Built from the trigger's StorageId, so StorageId 42 gives "cron_42", and with no
        /// schedule trigger it is "cron_". It serves both as the widget div's DOM id and as the
        /// script-side key.
        /// </summary>
        public string CronId { get => $"cron_{ScheduleTriggerModel?.StorageId}"; }

        /// <summary>
        /// A one-shot request to redraw the cron widget after the next render, once its div exists
        /// in the DOM. OnAfterRenderAsync clears it.
        /// </summary>
        private bool _reRenderCronComponent;

        /// <summary>
        /// Captured when the Message rows render. LoadMessageTemplate pushes template text through
        /// it.
        /// </summary>
        private PillEditor _pillEditorSubject;

        private PillEditor _pillEditorBody;

        /// <summary>
        /// Created on the first render, passed to both script registrations, and disposed in
        /// Dispose.
        /// </summary>
        private DotNetObjectReference<ProjectNotificationSlimEditorView> _dotNetObjectReference;

        /// <summary>
        /// The tree is an Error component holding a div. Inside it, a ComponentSection titled Name
        /// holds a PropertyList with the trigger and Message categories, followed by VariablesView.
        /// The sequence numbers are fixed literals so the renderer's diff can match frames across
        /// renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(2, "div");
                content.AddAttribute(3, "class", "notification-container");

                content.OpenComponent<ComponentSection>(4);
                content.AddAttribute(5, "Title", Name);
                content.AddAttribute(6, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenComponent<PropertyList>(7);
                    section.AddAttribute(8, "ChildContent", (RenderFragment)(list =>
                    {
                        list.OpenComponent<Category>(9);
                        list.AddAttribute(10, "ChildContent", (RenderFragment)BuildTriggerRows);
                        list.CloseComponent();

                        list.OpenComponent<Category>(11);
                        list.AddAttribute(12, "Title", "Message");
                        list.AddAttribute(13, "ChildContent", (RenderFragment)BuildMessageRows);
                        list.CloseComponent();
                    }));
                    section.CloseComponent();
                }));
                content.CloseComponent();

                content.OpenComponent<VariablesView>(14);
                content.AddAttribute(15, "Job", CollectionProject.DistributionJob);
                content.AddAttribute(16, "IsDataCollection", true);
                content.AddAttribute(17, "DistributionViewKey", JobEditItem.PillCacheKey);
                content.AddAttribute(18, "PillMode", PillMode);
                // An EventCallback bound to this component triggers a re-render after the write,
                // so the body editor receives the new PillMode.
                content.AddAttribute(19, "PillModeChanged", EventCallback.Factory.Create<bool>(this, value => PillMode = value));
                content.CloseComponent();

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Always emits the title row. With a schedule trigger it adds either the cron editor with
        /// optional start and end dates, or one run-time picker for a single run, and any other
        /// ScheduleType shows only the title. Otherwise, a form-status trigger adds the workflow
        /// checkboxes, so a task with both trigger kinds shows only the schedule part.
        /// </summary>
        private void BuildTriggerRows(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(2, "div");
                row.AddAttribute(3, "class", "notification-title");
                row.AddContent(4, Title);
                row.CloseElement();
            }));
            builder.CloseComponent();

            if (ScheduleTriggerModel != null)
            {
                if (ScheduleTriggerModel.ScheduleType == ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger.ScheduleTypeEnum.TYPE_CRON)
                {
                    builder.OpenComponent<Row>(5);
                    builder.AddAttribute(6, "AdditionalClass", "schedule-cron");
                    builder.AddAttribute(7, "Title", "Schedule");
                    builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildCronEditor);
                    builder.CloseComponent();

                    // Start and end changes re-run cron validation (validateOnChange true), while
                    // the single run time below does not.
                    BuildDateTimeRow(builder, 9, "Start Date (Optional)", ScheduleTriggerModel.StartDate,
                        value => ScheduleTriggerModel.StartDate = value, () => ScheduleTriggerModel.StartDate, true);
                    BuildDateTimeRow(builder, 10, "End Date (Optional)", ScheduleTriggerModel.EndDate,
                        value => ScheduleTriggerModel.EndDate = value, () => ScheduleTriggerModel.EndDate, true);
                }
                else if (ScheduleTriggerModel.ScheduleType == ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger.ScheduleTypeEnum.TYPE_SINGLE)
                {
                    BuildDateTimeRow(builder, 11, "Scheduled Date/Time", ScheduleTriggerModel.SingleRunTime,
                        value => ScheduleTriggerModel.SingleRunTime = value, () => ScheduleTriggerModel.SingleRunTime, false);
                }
            }
            else if (FormStatusTriggerModel != null)
            {
                builder.OpenComponent<Row>(12);
                builder.AddAttribute(13, "Title", "Workflow Events");
                builder.AddAttribute(14, "AdditionalValueClass", "workflow-checkboxes");
                builder.AddAttribute(15, "ChildContent", (RenderFragment)(row =>
                {
                    // Each checkbox receives the value as of this render and a setter that edits
                    // StatusChangeTypes through the matching property.
                    BuildWorkflowCheckbox(row, 16, "Submitted", WorkflowSubmitted, value => WorkflowSubmitted = value);
                    BuildWorkflowCheckbox(row, 17, "Approved", WorkflowApproved, value => WorkflowApproved = value);
                    BuildWorkflowCheckbox(row, 18, "Rejected", WorkflowRejected, value => WorkflowRejected = value);
                    BuildWorkflowCheckbox(row, 19, "Submission Recalled", WorkflowSubmissionRecalled, value => WorkflowSubmissionRecalled = value);
                    BuildWorkflowCheckbox(row, 20, "Approval Recalled", WorkflowApprovalRecalled, value => WorkflowApprovalRecalled = value);
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Advanced mode emits a text box, a validity icon and the clear, switch and examples
        /// links, then returns so the basic layout is skipped. Basic mode emits a container holding
        /// either a Create Schedule link or an empty div that the script widget fills.
        /// </summary>
        private void BuildCronEditor(RenderTreeBuilder builder)
        {
            if (ScheduleTriggerModel.FrequencyAdvancedMode)
            {
                builder.OpenComponent<Telerik.Blazor.Components.TelerikTextBox>(0);
                builder.AddAttribute(1, "Id", "Frequency");
                builder.AddAttribute(2, "Width", "570px");
                builder.AddAttribute(3, "Value", ScheduleTriggerModel.Frequency);
                // Stores the text, then revalidates, so the icon is correct on the re-render the
                // callback triggers.
                builder.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { ScheduleTriggerModel.Frequency = value; ValidateCronSyntax(); }));
                builder.AddAttribute(5, "ValueExpression", (Expression<Func<string>>)(() => ScheduleTriggerModel.Frequency));
                builder.CloseComponent();

                if (FrequencyValid)
                {
                    builder.AddMarkupContent(6, "<i title=\"Cron syntax is valid\" class=\"cronvalid fa far fa-check\"></i>");
                }
                else
                {
                    builder.AddMarkupContent(7, "<i title=\"Cron syntax is invalid\" class=\"croninvalid fa far fa-xmark\"></i>");
                }

                BuildLinkButton(builder, 8, "Clear schedule",
                    EventCallback.Factory.Create<MouseEventArgs>(this, ClearSchedule),
                    icon => icon.AddMarkupContent(0, "<i class=\"fa far fa-times\"></i>"));
                BuildLinkButton(builder, 9, "Switch to basic scheduler",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnToggleCronMode),
                    icon => icon.AddMarkupContent(0, "<i class=\"fa far fa-calendar-range\"></i>"));
                // A null title makes BuildLinkButton leave out the Title attribute, and the text
                // itself serves as the label.
                BuildLinkButton(builder, 10, null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnShowCronExamples),
                    text => text.AddContent(0, "Examples..."));
                return;
            }

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "cron-container");
            // An empty or null Frequency means no schedule, so no widget div is emitted and
            // renderCronComponent has no target until CreateSchedule sets a value.
            if (string.IsNullOrEmpty(ScheduleTriggerModel.Frequency))
            {
                BuildLinkButton(builder, 13, null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, CreateSchedule),
                    text => text.AddContent(0, "Create Schedule..."));
            }
            else
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "cron-editor");
                builder.AddAttribute(16, "id", CronId);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(17, "<div id=\"cron-output\" style=\"display: none\"></div>");

            BuildLinkButton(builder, 18, "Clear schedule",
                EventCallback.Factory.Create<MouseEventArgs>(this, ClearSchedule),
                icon => icon.AddMarkupContent(0, "<i class=\"fa far fa-times\"></i>"));
            BuildLinkButton(builder, 19, "Switch to advanced scheduler",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnToggleCronMode),
                icon => icon.AddMarkupContent(0, "<i class=\"fa far fa-calendar-lines-pen\"></i>"));
        }

        /// <summary>
        /// Both editors take their initial value from the bag and write every Change back to it.
        /// The subject editor runs in slim mode and the body editor does not. The captured
        /// references let template loading replace their content.
        /// </summary>
        private void BuildMessageRows(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "Title", "Subject");
            builder.AddAttribute(2, "AdditionalValueClass", "tinymce-container");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<PillEditor>(4);
                row.AddAttribute(5, "SlimMode", true);
                row.AddAttribute(6, "DistributionViewKey", JobEditItem.PillCacheKey);
                // The default "" makes a missing key read as empty text.
                row.AddAttribute(7, "InitialValue", DistributionStorageBag.GetProperty("EmailSubject", ""));
                row.AddAttribute(8, "Change", EventCallback.Factory.Create<string>(this, data => DistributionStorageBag.SetProperty("EmailSubject", data)));
                row.AddComponentReferenceCapture(9, editor => _pillEditorSubject = (PillEditor)editor);
                row.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Row>(10);
            builder.AddAttribute(11, "AdditionalValueClass", "tinymce-container");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<PillEditor>(13);
                row.AddAttribute(14, "SlimMode", false);
                row.AddAttribute(15, "DistributionViewKey", JobEditItem.PillCacheKey);
                row.AddAttribute(16, "PillMode", PillMode);
                row.AddAttribute(17, "InitialValue", DistributionStorageBag.GetProperty("EmailMessage", ""));
                row.AddAttribute(18, "Change", EventCallback.Factory.Create<string>(this, data => DistributionStorageBag.SetProperty("EmailMessage", data)));
                // The same id that OnAfterRenderAsync registers with script, which links this
                // editor to that registration.
                row.AddAttribute(19, "InstanceId", _editorInstanceId);
                row.AddComponentReferenceCapture(20, editor => _pillEditorBody = (PillEditor)editor);
                row.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// OpenRegion scopes the inner sequence numbers 0 to 11, so callers only need distinct
        /// outer numbers (9, 10 and 11) and the inner ones never clash. "g" is the .NET general
        /// short date/time format.
        /// </summary>
        private void BuildDateTimeRow(RenderTreeBuilder builder, int sequence, string title, DateTime? value,
            Action<DateTime?> setValue, Expression<Func<DateTime?>> valueExpression, bool validateOnChange)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Row>(0);
            builder.AddAttribute(1, "AdditionalClass", "schedule-range");
            builder.AddAttribute(2, "Title", title);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<Telerik.Blazor.Components.TelerikDateTimePicker<DateTime?>>(4);
                row.AddAttribute(5, "Width", "300px");
                row.AddAttribute(6, "Format", "g");
                if (validateOnChange)
                {
                    // Uses the parameterless-Action overload, so the changed value is ignored and
                    // only the validity flag is recomputed.
                    row.AddAttribute(7, "OnChange", EventCallback.Factory.Create<object>(this, ValidateCronSyntax));
                }
                row.AddAttribute(8, "Placeholder", title);
                row.AddAttribute(9, "Value", value);
                row.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, setValue));
                row.AddAttribute(11, "ValueExpression", valueExpression);
                row.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses the same region scoping as BuildDateTimeRow, so five calls with sequences 16 to 20
        /// can share the inner numbers.
        /// </summary>
        private void BuildWorkflowCheckbox(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setValue)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<CheckboxWithLabel>(0);
            builder.AddAttribute(1, "Value", value);
            builder.AddAttribute(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, label)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The child content is either an icon or a text label, and Title is added only when it is
        /// non-null.
        /// </summary>
        private void BuildLinkButton(RenderTreeBuilder builder, int sequence, string title,
            EventCallback<MouseEventArgs> onClick, RenderFragment childContent)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(0);
            if (title != null)
            {
                builder.AddAttribute(1, "Title", title);
            }
            builder.AddAttribute(2, "FillMode", "link");
            builder.AddAttribute(3, "OnClick", onClick);
            builder.AddAttribute(4, "ChildContent", childContent);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Re-derives every model on each parameter set. FirstOrDefault takes the first trigger of
        /// each type and ignores any others. Cron schedules are validated here so the icon is right
        /// on the first render. The final SendViaEmail = true adds the email destination if it is
        /// absent, and leaves Teams as it is.
        /// </summary>
        protected override void OnParametersSet()
        {
            NotificationAction = AutomationTask.ActionModel as NotificationAction;
            ScheduleTriggerModel = AutomationTask.Triggers.FirstOrDefault(x => x is ScheduleTrigger) as ScheduleTrigger;
            FormStatusTriggerModel = AutomationTask.Triggers.FirstOrDefault(x => x is FormStatusTrigger) as FormStatusTrigger;
            DistributionStorageBag = NotificationAction.DistributorMetadata.GetStorageBag(EmailDistributor.DistributorID);

            if (ScheduleTriggerModel != null && ScheduleTriggerModel.ScheduleType == ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger.ScheduleTypeEnum.TYPE_CRON)
            {
                ValidateCronSyntax();
            }

            SendViaEmail = true;

            base.OnParametersSet();
        }

        /// <summary>
        /// On the first render it registers the reference under _editorInstanceId, and for cron
        /// schedules also under CronId, then draws the widget with the current Frequency. On later
        /// renders it redraws only when the flag is set. Failures are shown through the
        /// notification service instead of propagating.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    _dotNetObjectReference = DotNetObjectReference.Create(this);
                    await _jsRuntime.InvokeAsync<object>("setDistributionViewDotNetInstance", _dotNetObjectReference, _editorInstanceId);

                    if (ScheduleTriggerModel != null && ScheduleTriggerModel.ScheduleType == ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ScheduleTrigger.ScheduleTypeEnum.TYPE_CRON)
                    {
                        await _jsRuntime.InvokeAsync<object>("setCronDotNetInstance", CronId, _dotNetObjectReference);
                        await _jsRuntime.InvokeVoidAsync("renderCronComponent", CronId, ScheduleTriggerModel.Frequency);
                    }
                }

                // The flag is set only by paths that already use ScheduleTriggerModel, so the
                // trigger is non-null here.
                if (_reRenderCronComponent)
                {
                    // Cleared before the await, so the request is consumed once even if the script
                    // call fails.
                    _reRenderCronComponent = false;
                    await _jsRuntime.InvokeVoidAsync("renderCronComponent", CronId, ScheduleTriggerModel.Frequency);
                }
            }
            catch (Exception exc)
            {
                _notificationService.ShowError(exc);
            }
        }

        /// <summary>
        /// Starts the unregister call without awaiting it and disposes the reference. Exceptions
        /// are swallowed so teardown continues.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _jsRuntime.InvokeVoidAsync("removeDistributionViewDotNetInstance", _editorInstanceId);
                _dotNetObjectReference?.SafeDispose();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Opens the template dialog through PillEditor's static helper, and a null result returns
        /// with nothing changed. It needs both captured editors, which exist only after the Message
        /// rows have rendered. StateHasChanged is needed because script calls are not Blazor UI
        /// events.
        /// </summary>
        [JSInvokable]
        public async Task LoadMessageTemplate()
        {
            try
            {
                var template = await PillEditor.LoadMessageTemplate(_dialogService);
                if (template == null)
                {
                    return;
                }

                _pillEditorSubject.LoadTemplate(template.Subject);
                _pillEditorBody.LoadTemplate(template.Body);
                StateHasChanged();
            }
            catch (Exception exc)
            {
                _notificationService.ShowError(exc);
            }
        }

        /// <summary>
        /// Saves the values currently in the bag rather than reading from the editors. Missing keys
        /// are saved as empty strings.
        /// </summary>
        [JSInvokable]
        public async Task SaveMessageTemplate()
        {
            try
            {
                await PillEditor.SaveMessageTemplate(_notificationService,
                    _messageTemplateRepositoryService,
                    DistributionStorageBag.GetProperty("EmailSubject", ""),
                    DistributionStorageBag.GetProperty("EmailMessage", ""));
            }
            catch (Exception exc)
            {
                _notificationService.ShowError(exc);
            }
        }

        /// <summary>
        /// Adds only when the status is absent and removes every copy when it is present. For
        /// example, with [SUBMITTED], setting APPROVED true gives [SUBMITTED, APPROVED], and
        /// setting it false again gives [SUBMITTED].
        /// </summary>
        private void SetWorkflow(FormStatusChangeTypeEnum status, bool value)
        {
            if (value && !HasWorkflow(status))
            {
                FormStatusTriggerModel.StatusChangeTypes.Add(status);
            }
            else if (!value && HasWorkflow(status))
            {
                FormStatusTriggerModel.StatusChangeTypes.RemoveAll(x => x == status);
            }
        }

        private bool HasWorkflow(FormStatusChangeTypeEnum status)
        {
            return FormStatusTriggerModel?.StatusChangeTypes.Contains(status) ?? false;
        }

        /// <summary>
        /// Returns false instead of throwing when there is no NotificationAction.
        /// </summary>
        private bool HasDistributor(string distributorID)
        {
            return NotificationAction?.DestinationTypes.Contains(distributorID) ?? false;
        }

        /// <summary>
        /// Adds only when the ID is absent and calls Remove only when it is present, so repeated
        /// sets change nothing. Adding or removing needs a non-null NotificationAction.
        /// </summary>
        private void SetDistributor(string distributorID, bool value)
        {
            if (value && !HasDistributor(distributorID))
            {
                NotificationAction.DestinationTypes.Add(distributorID);
            }
            else if (!value && HasDistributor(distributorID))
            {
                NotificationAction.DestinationTypes.Remove(distributorID);
            }
        }

        /// <summary>
        /// An empty Frequency makes basic mode show the Create Schedule link in place of the widget
        /// div, and in advanced mode it empties the text box.
        /// </summary>
        private void ClearSchedule()
        {
            try
            {
                ScheduleTriggerModel.Frequency = string.Empty;
                StateHasChanged();
            }
            catch (Exception exc)
            {
                _notificationService.ShowError(exc);
            }
        }

        /// <summary>
        /// Seeds a fixed non-empty default expression so the basic branch emits the widget div. The
        /// flag then makes OnAfterRenderAsync draw the widget once that div is in the DOM.
        /// </summary>
        private void CreateSchedule()
        {
            try
            {
                ScheduleTriggerModel.Frequency = "0 8 * * 1";
                _reRenderCronComponent = true;
                StateHasChanged();
            }
            catch (Exception exc)
            {
                _notificationService.ShowError(exc);
            }
        }

        /// <summary>
        /// Switching to advanced mode revalidates so the icon matches the current text. Switching
        /// to basic mode creates a new widget div, so a redraw is requested.
        /// </summary>
        private Task OnToggleCronMode()
        {
            try
            {
                ScheduleTriggerModel.FrequencyAdvancedMode = !ScheduleTriggerModel.FrequencyAdvancedMode;

                if (ScheduleTriggerModel.FrequencyAdvancedMode)
                {
                    ValidateCronSyntax();
                }
                else
                {
                    _reRenderCronComponent = true;
                }

                StateHasChanged();
            }
            catch (Exception exc)
            {
                _notificationService.ShowError(exc);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called from script through the reference registered under CronId. It stores the
        /// expression, revalidates it, and re-renders, because a call from script does not trigger
        /// a render by itself.
        /// </summary>
        [JSInvokable]
        public Task InvokeSetCron(string cron)
        {
            try
            {
                ScheduleTriggerModel.Frequency = cron;

                ValidateCronSyntax();

                StateHasChanged();
            }
            catch (Exception exc)
            {
                _notificationService.ShowError(exc);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Treats any exception from Cronos parsing, including one caused by null or empty input,
        /// as invalid. No other code sets FrequencyValid.
        /// </summary>
        private void ValidateCronSyntax()
        {
            try
            {
                Cronos.CronExpression.Parse(ScheduleTriggerModel.Frequency);
                FrequencyValid = true;
            }
            catch (Exception)
            {
                FrequencyValid = false;
            }
        }

        /// <summary>
        /// Opens a fixed cron examples page in a new browser tab through the LaunchNewTab extension
        /// on IJSRuntime.
        /// </summary>
        private async Task OnShowCronExamples()
        {
            await _jsRuntime.LaunchNewTab("https://crontab.guru/examples.html");
        }
    }
}
