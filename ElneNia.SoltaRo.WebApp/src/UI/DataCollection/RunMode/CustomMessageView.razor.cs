/*
 * Lets a user compose a one-off message for a data-collection project, choose which respondent
 * groups receive it, and queue it as an ad-hoc automation task. The render tree is built by hand.
 * The header holds the back, send and close controls. The body holds an audience multiselect,
 * subject and body pill editors, and a variables panel. Both editors read and write the subject
 * and body text through the email distributor's storage bag inside NotificationAction, and
 * template loading and saving use that same bag. After the first render a .NET object reference is
 * registered with script under a per-instance id, which lets script call the two JSInvokable
 * template methods; Dispose unregisters it. Sending maps the chosen audience ids back to filter
 * enums, fills the action and hands it to the trigger routing service.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Triggers.ManualTrigger;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
using ElneNia.SoltaRo.WebApp.Services.Editing;
using ElneNia.SoltaRo.WebApp.UI.JobEditor.Distribution;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using PropertyListUi = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode;

public class CustomMessageView : ComponentBase, IDisposable
{
    /// <summary>
    /// One id per component instance. It keys the script-side registration made after the first
    /// render and removed in Dispose, and it is passed to the body editor as InstanceId, which ties
    /// that editor to this registration.
    /// </summary>
    private string _editorInstanceId = Utility.CreateId();

    /// <summary>
    /// The parent must supply this callback. The back arrow, the Close &amp; Return button and a
    /// successful send all invoke it with a null-forgiving operator and no null check.
    /// </summary>
    [Parameter] public System.Action? CloseView { get; set; }
    [Inject] private IMessageTemplateRepositoryService _messageTemplateRepositoryService { get; set; }= null!;
    [Inject] private IUserNotifyService _notificationService { get; set; } = null!;
    [Inject] private IJSRuntime _jsRuntime { get; set; } = null!;
    [Inject] private IDialogService _dialogService { get; set; } = null!;
    [Inject] private IUserSession _userSession { get; set; } = null!;
    [Inject] private ITriggerRoutingService _triggerRoutingService { get; set; } = null!;

    /// <summary>
    /// Captured through reference capture while the message rows render, so both stay null until
    /// the first render. LoadMessageTemplate dereferences them without a null check.
    /// </summary>
    private PillEditor? _pillEditorSubject;
    private PillEditor? _pillEditorBody;

    [Parameter] public DataCollectionProjectModelRw CollectionProject { get; set; } = null!;
    [Parameter] public JobEditItem JobEditItem { get; set; } = null!;

    [Parameter] public List<InputForm> InputForms { get; set; } = new();
    [Parameter] public List<InputForm> SelectedInputForms { get; set; } = new();

    /// <summary>
    /// The action being assembled. DestinationTypes is toggled through SendViaEmail and
    /// SendViaTeams, the email storage bag holds subject and body text, and RecipientFilters and
    /// SelectedInputForms are filled only at send time.
    /// </summary>
    public NotificationAction NotificationAction { get; set; } = new();

    /// <summary>
    /// Has no backing field. The value is simply whether the email distributor id is currently in
    /// NotificationAction.DestinationTypes.
    /// </summary>
    public bool SendViaEmail
    {
        get => HasDistributor(EmailDistributor.DistributorID); 
        set => SetDistributor(EmailDistributor.DistributorID, value);
    }

    public bool SendViaTeams
    {
        get => HasDistributor(TeamsDistributor.DistributorID);
        set => SetDistributor(TeamsDistributor.DistributorID, value);
    }

    /// <summary>
    /// Shared with VariablesView through its PillModeChanged callback and passed on to the body
    /// editor. The subject editor does not receive it.
    /// </summary>
    public bool PillMode { get; set; } = true;
    public List<AudienceSelectViewModel> AudienceOptions { get; set; } = new();
    public List<string> SelectedAudienceOptions { get; set; } = new();

    /// <summary>
    /// Re-read from the action's metadata on every access. It always uses the email distributor's
    /// bag, even when Teams is also a destination.
    /// </summary>
    public PropertyStorageBag DistributionStorageBag =>
        NotificationAction.DistributorMetadata.GetStorageBag(EmailDistributor.DistributorID);

    /// <summary>
    /// The sequence numbers are hard-coded and distinct across the helper methods. This keeps each
    /// source location stable between renders, which lets Blazor's diffing match elements and
    /// components correctly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "datacollection-editor");
            RenderHeader(content);
            RenderBody(content);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "data-collection-header");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "browse-header");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "header-back");
        builder.OpenElement(10, "i");
        builder.AddAttribute(11, "class", "fa fas fa-arrow-left");
        // Same effect as Close & Return: it leaves the view without sending anything.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseView!.Invoke()));
        builder.AddAttribute(13, "title", "Return to Campaign Dashboard");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "header-title");
        builder.AddContent(17, CollectionProject.Name);
        builder.AddContent(18, " - Custom Message");
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "header-actions");

        builder.OpenComponent<TelerikButton>(22);
        builder.AddComponentParameter(23, "Class", "header-button");
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSendMessage()));
        builder.AddComponentParameter(25, "Rounded", "full");
        builder.AddComponentParameter(26, "FillMode", "outline");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(28, "Send & Close")));
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(30);
        builder.AddComponentParameter(31, "Class", "header-button");
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseView!.Invoke()));
        builder.AddComponentParameter(33, "Rounded", "full");
        builder.AddComponentParameter(34, "FillMode", "outline");
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(36, "Close & Return")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "browser-items");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "notification-container");

        builder.OpenComponent<ComponentSection>(42);
        builder.AddComponentParameter(43, "Title", "Custom Message");
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<PropertyListUi.PropertyList>(45);
            section.AddAttribute(46, "ChildContent", (RenderFragment)(list =>
            {
                list.OpenComponent<PropertyListUi.Category>(47);
                list.AddComponentParameter(48, "Title", "Message");
                // The method group is converted to a RenderFragment, so the rows are built inside
                // the Category's own child content.
                list.AddAttribute(49, "ChildContent", (RenderFragment)RenderMessageRows);
                list.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();

        // Receives the project's distribution job and the same PillCacheKey the two editors use,
        // so all three components work from the same pill cache key.
        builder.OpenComponent<VariablesView>(86);
        builder.AddComponentParameter(87, "Job", CollectionProject.DistributionJob);
        builder.AddComponentParameter(88, "IsDataCollection", true);
        builder.AddComponentParameter(89, "DistributionViewKey", JobEditItem.PillCacheKey);
        builder.AddComponentParameter(90, "PillMode", PillMode);
        // The callback is created with this component as receiver, so the change re-renders this
        // view and the body editor picks up the new PillMode.
        builder.AddComponentParameter(91, "PillModeChanged", EventCallback.Factory.Create<bool>(this, value => { PillMode = value; }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderMessageRows(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyListUi.Row>(50);
        builder.AddComponentParameter(51, "Title", "Audience");
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(row =>
        {
            // The value type is string. Each option's Id, which is the enum member name, is what
            // goes into SelectedAudienceOptions.
            row.OpenComponent<TelerikMultiSelect<AudienceSelectViewModel, string>>(53);
            row.AddComponentParameter(54, "Data", AudienceOptions);
            row.AddComponentParameter(55, "TextField", "Name");
            row.AddComponentParameter(56, "ValueField", "Id");
            row.AddComponentParameter(57, "TagMode", MultiSelectTagMode.Single);
            row.AddComponentParameter(58, "Placeholder", "Select Audience");
            row.AddComponentParameter(59, "Value", SelectedAudienceOptions);
            // Replaces the whole selection list on every change. ValueExpression on the next line
            // lets the Telerik component identify the bound field for two-way binding.
            row.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<List<string>>(this, value => { SelectedAudienceOptions = value; }));
            row.AddComponentParameter(61, "ValueExpression", (Expression<System.Func<List<string>>>)(() => SelectedAudienceOptions));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyListUi.Row>(63);
        builder.AddComponentParameter(64, "Title", "Subject");
        builder.AddComponentParameter(65, "AdditionalValueClass", "tinymce-container");
        builder.AddAttribute(66, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<PillEditor>(67);
            row.AddComponentParameter(68, "SlimMode", true);
            row.AddComponentParameter(69, "DistributionViewKey", JobEditItem.PillCacheKey);
            // Starts from the stored EmailSubject, or empty if none is stored. Every edit writes
            // straight back to the bag, so the bag always holds the current subject.
            row.AddComponentParameter(70, "InitialValue", DistributionStorageBag.GetProperty("EmailSubject", ""));
            row.AddComponentParameter(71, "Change", EventCallback.Factory.Create<string>(this, data => { DistributionStorageBag.SetProperty("EmailSubject", data); }));
            row.AddComponentReferenceCapture(72, value => _pillEditorSubject = (PillEditor)value);
            row.CloseComponent();
        }));
        builder.CloseComponent();

        // No title is set, so the body editor sits under the Subject row without a label of its
        // own.
        builder.OpenComponent<PropertyListUi.Row>(74);
        builder.AddComponentParameter(75, "AdditionalValueClass", "tinymce-container");
        builder.AddAttribute(76, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<PillEditor>(77);
            row.AddComponentParameter(78, "SlimMode", false);
            row.AddComponentParameter(79, "DistributionViewKey", JobEditItem.PillCacheKey);
            row.AddComponentParameter(80, "PillMode", PillMode);
            // Uses the same read-and-write-back pattern as the subject, but with the EmailMessage
            // key.
            row.AddComponentParameter(81, "InitialValue", DistributionStorageBag.GetProperty("EmailMessage", ""));
            row.AddComponentParameter(82, "Change", EventCallback.Factory.Create<string>(this, data => { DistributionStorageBag.SetProperty("EmailMessage", data); }));
            row.AddComponentParameter(83, "InstanceId", _editorInstanceId);
            row.AddComponentReferenceCapture(84, value => _pillEditorBody = (PillEditor)value);
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }
    
    /// <summary>
    /// Builds six fixed audience choices, one per listed MessageFilterTypeEnum member. Each carries
    /// the enum name as Id and its display name as the visible text.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        AudienceOptions =
        [
            new AudienceSelectViewModel(MessageFilterTypeEnum.All, MessageFilterTypeEnum.All.GetDisplayName()),
            new AudienceSelectViewModel(MessageFilterTypeEnum.Incomplete, MessageFilterTypeEnum.Incomplete.GetDisplayName()),
            new AudienceSelectViewModel(MessageFilterTypeEnum.CompleteNotSubmitted, MessageFilterTypeEnum.CompleteNotSubmitted.GetDisplayName()),
            new AudienceSelectViewModel(MessageFilterTypeEnum.Submitted, MessageFilterTypeEnum.Submitted.GetDisplayName()),
            new AudienceSelectViewModel(MessageFilterTypeEnum.IncompleteDuringPeriod, MessageFilterTypeEnum.IncompleteDuringPeriod.GetDisplayName()),
            new AudienceSelectViewModel(MessageFilterTypeEnum.CompleteNotSubmittedDuringPeriod, MessageFilterTypeEnum.CompleteNotSubmittedDuringPeriod.GetDisplayName())
        ];

        return base.OnInitializedAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Script interop is only usable once the component has rendered, so the registration is
        // done here and only on the first render. The ??= operator reuses an existing reference
        // instead of creating a second one.
        if (firstRender)
        {
            _dotNetObjectReference ??= DotNetObjectReference.Create(this);
            await _jsRuntime.InvokeAsync<object>("setDistributionViewDotNetInstance", _dotNetObjectReference, _editorInstanceId);
            
            // Email is selected as the destination by default. SetDistributor adds it only if it
            // is absent.
            SendViaEmail = true;
        }
    }

    private DotNetObjectReference<CustomMessageView>? _dotNetObjectReference;
    
    /// <summary>
    /// The unregister call is not awaited. Only exceptions thrown synchronously by the two calls
    /// are swallowed, so disposal itself cannot fail, for example after the circuit has gone.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _jsRuntime.InvokeVoidAsync("removeDistributionViewDotNetInstance", _editorInstanceId);
            _dotNetObjectReference?.SafeDispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Called from script through the registered object reference. A null template is treated as
    /// the dialog being dismissed, and nothing changes. StateHasChanged is needed because the call
    /// arrives outside Blazor's own event handling.
    /// </summary>
    [JSInvokable]
    public async Task LoadMessageTemplate()
    {
        try
        {
            // Any failure here, or in loading either editor, is reported through the notification
            // service rather than thrown back to script.
            var template = await PillEditor.LoadMessageTemplate(_dialogService);

            if (template is null)
                return;
            
            _pillEditorSubject!.LoadTemplate(template.Subject);
            _pillEditorBody!.LoadTemplate(template.Body);

            StateHasChanged();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    [JSInvokable]
    public async Task SaveMessageTemplate()
    {
        try
        {
            // Saves whatever the storage bag currently holds. The editors keep the bag up to date
            // through their Change callbacks.
            await PillEditor.SaveMessageTemplate(_notificationService, _messageTemplateRepositoryService,
                DistributionStorageBag.GetProperty("EmailSubject", ""),
                DistributionStorageBag.GetProperty("EmailMessage", ""));
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    /// <summary>
    /// Each option keeps two forms of the filter: Id, the enum name string used as the multiselect
    /// value, and Field, the enum itself, which is used to map a selection back when sending.
    /// </summary>
    public class AudienceSelectViewModel
    {
        public AudienceSelectViewModel(MessageFilterTypeEnum id, string name)
        {
            Name = name;
            Id = id.ToString();
            Field = id;
        }

        public string Name { get; set; } = "";
        public string Id { get; set; }
        public MessageFilterTypeEnum Field { get; set; }
    }

    private async Task OnSendMessage()
    {
        try
        {
            // An empty selection throws. The catch below turns this into an error notification, so
            // it works as the validation message and nothing is sent.
            if (!SelectedAudienceOptions.Any())
                throw new Exception("Select an audience before sending");
            
            var ans = await _notificationService.ShowConfirm("Send Message", "Are you sure that you want to send this message?");
            if (!ans)
                return;


            // Keyed by Id, and each enum member appears once in AudienceOptions, so keys do not
            // collide. For example, selecting "Incomplete" then "Submitted" yields
            // RecipientFilters [Incomplete, Submitted], in selection order.
            var dict = AudienceOptions.ToDictionary(x => x.Id, x => x.Field);

            NotificationAction.RecipientFilters = SelectedAudienceOptions.Select(x => dict[x]).ToList();

            // Copies the ids of the forms the parent passed in as selected. InputForms itself is
            // not used here.
            NotificationAction.SelectedInputForms = SelectedInputForms.Select(x => x.Id).ToList();


            // Gets a fresh id, an empty trigger list and the assembled action. The task is never
            // stored here; it exists only to be handed to the routing service.
            var task = new AutomationTaskModel
            {
                Id = Utility.CreateId(),
                Name = "custom_message",
                Enabled = true,
                Triggers = [],
                ActionModel = NotificationAction
            };

            // Fires the task as an ad-hoc trigger scoped to this project and attributed to the
            // current user.
            _triggerRoutingService.Trigger(new AdhocAutomationTriggerStateInfo(CollectionProject.Id, task, _userSession.UserId));

            await _notificationService.ShowAlert("Send Message", "The custom message has been queued for delivery."); 
            // Reached only after the trigger call and the alert return without an exception, so a
            // failed send leaves the view open with an error shown.
            CloseView!.Invoke();
        }
        catch (Exception exception)
        {
            _notificationService.ShowError(exception);
        }
    }

    private bool HasDistributor(string distributorID)
    {
        // Backs SendViaEmail and SendViaTeams: a destination counts as enabled exactly when its
        // distributor id is in DestinationTypes.
        return NotificationAction.DestinationTypes.Contains(distributorID);
    }

    private void SetDistributor(string distributorID, bool value)
    {
        // Adds only when the id is absent and removes only when it is present. Repeated sets with
        // the same value therefore change nothing and never create duplicate ids.
        if (value && !HasDistributor(distributorID))
        {
            NotificationAction.DestinationTypes.Add(distributorID);
        } 
        else if (!value && HasDistributor(distributorID))
        {
            NotificationAction.DestinationTypes.Remove(distributorID);
        }
    }
}
