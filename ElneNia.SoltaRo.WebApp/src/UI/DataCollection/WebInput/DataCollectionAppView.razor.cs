/*
 * Builds the current contributor's list of data collection input forms and lets them open one form
 * at a time. The list holds forms they contribute to, followed by forms they can review, each
 * group sorted by Report. Opening a form sets ActiveInputForm. Closing it clears the selection and
 * rebuilds the list. Sidebar and view-option events are subscribed when the component initialises
 * and removed in Dispose. The component also lets the user switch to the editor (admin) mode and
 * log out, writing audit entries on logout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Contact;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.SoltaRo.Web.Common.UI.Sidebar;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.RunMode.Model;
using ElneNia.SoltaRo.WebApp.UI.Common;
using ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Web.Common.Utils;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput;

public partial class DataCollectionAppView
{
    [Inject]
    private IJSRuntime _jsRuntime { get; set; }

    [Inject]
    private IDataCollectionRepositoryService _dataCollectionRepositoryService { get; set; }

    [Inject]
    private IContactService _contactService { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    [Inject]
    private ISideBarService _sideBarService { get; set; }

    [Inject]
    private IUserSession userSession { get; set; }

    [Inject]
    private NavigationManager NavMgr { get; set; }

    [Inject]
    private IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }

    /// <summary>
    ///     Our audit service (if any)
    /// </summary>
    [Inject]
    private IAuditService _auditService { get; set; }

    /// <summary>
    /// The file version is read from the executing assembly's file on disk, once per component
    /// instance.
    /// </summary>
    public string VersionNumber { get; set; } =
        $@" Version: {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}";

    public List<RunInputFormViewModel> InputForms { get; set; }
    public RunInputFormViewModel ActiveInputForm { get; set; }

    /// <summary>
    /// Written only by Navigate.
    /// </summary>
    private string _currentNavigation;

    private bool _sideBarOpen;

    private SideBarOptions _sideBarOptions;

    private Telerik.Blazor.Components.TelerikNotification _notificationReference;

    public ContributionViewOptions ViewOptions { get; set; } = new();

    /// <summary>
    /// Init our component
    /// </summary>
    /// <returns></returns>
    protected override async Task OnInitializedAsync()
    {
        // These three subscriptions must stay matched by the unsubscriptions in Dispose, or the
        // shared services keep this component alive and call into it after disposal.
        _sideBarService.OnShowSideBar += OnShowSideBar;
        _sideBarService.OnCloseSideBar += OnCloseSideBar;
        ViewOptions.OnChanged += ViewOptionsOnOnChanged;

        await base.OnInitializedAsync();
    }

    protected override void OnParametersSet()
    {
        try
        {
            // Only projects with Active status contribute forms.
            var projects = _dataCollectionRepositoryService.GetProjects()
                .Where(x => x.ProjectStatus == ProjectStatusTypeEnum.Active).ToList();

            // ToDictionary throws on a duplicate contact Id. The catch below then reports it, and
            // InputForms keeps whatever value it had before.
            var contacts = _contactService.GetContacts().ToDictionary(x => x.Id, x => x);
            var myInputForms = new List<RunInputFormViewModel>();
            var myReviewForms = new List<RunInputFormViewModel>();

            var contributionContactId = userSession.ContributionContactId;

            foreach (var project in projects)
            {
                // Forms whose contributor is the session's contribution contact.
                myInputForms.AddRange(_dataCollectionRepositoryService
                    .GetInputForms(project.Id).Where(x =>
                        x.ContactId == contributionContactId)
                    .Select(inputForm => new RunInputFormViewModel(project.Id, inputForm, false, contacts, contributionContactId))
                    .ToList());
                
                // Forms that are with an approver or already approved and list the session's
                // contact as an approver. A form where that contact is both contributor and
                // approver appears in both lists.
                myReviewForms.AddRange(_dataCollectionRepositoryService
                    .GetInputForms(project.Id).Where(x =>
                        (x.BelongsToApprover || x.IsApproved) && x.ApproverIds.Contains(contributionContactId))
                    .Select(inputForm => new RunInputFormViewModel(project.Id, inputForm, false, contacts, contributionContactId))
                    .ToList());
            }

            // Own forms come first, then review forms, each group sorted separately. For example,
            // own reports "A" and "C" with review report "B" give the order A, C, B.
            InputForms = myInputForms.OrderBy(x => x.Report).Concat(myReviewForms.OrderBy(x => x.Report)).ToList();
            base.OnParametersSet();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This is needed to display notifications.
        _notificationService.Notification = _notificationReference;
        
        if (firstRender)
        {
            // The .NET reference is handed to the page script once, on first render, so the script
            // can call back into this component instance.
            var objRef = DotNetObjectReference.Create(this);
            await _jsRuntime.InvokeVoidAsync("window.setAppBodyDotNetInstance", objRef);
        }


        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// The contributor check runs before the approver check, so a contact who is both contributor
    /// and approver of the active form counts as contributor.
    /// </summary>
    private OwnerTypeEnum GetOwnerType()
    {
        if (ActiveInputForm == null)
            return OwnerTypeEnum.unknown;
        
        if (ActiveInputForm.InputForm.ContactId == userSession.ContributionContactId)
            return OwnerTypeEnum.contributor;

        if (ActiveInputForm.InputForm.ApproverIds.Contains(userSession.ContributionContactId))
            return OwnerTypeEnum.approver;
        
        return OwnerTypeEnum.unknown;
    }

    /// <summary>
    /// Re-renders whenever the view options report a change, so option edits made by child
    /// components show up here.
    /// </summary>
    private void ViewOptionsOnOnChanged()
    {
        try
        {
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// This is async void because it is an event handler. InvokeAsync runs the state change on the
    /// renderer's context, since the sidebar service may raise the event from elsewhere.
    /// </summary>
    private async void OnCloseSideBar()
    {
        await InvokeAsync(() =>
        {
            _sideBarOpen = false;
            StateHasChanged();
        });
    }

    /// <summary>
    ///     Displays the sidebar component.
    /// </summary>
    /// <param name="options"></param>
    private async void OnShowSideBar(SideBarOptions options)
    {
        await InvokeAsync(() =>
        {
            // The options are stored before the sidebar is opened, so the render triggered next
            // uses them.
            _sideBarOptions = options;
            _sideBarOpen = true;
            StateHasChanged();
        });
    }

    private void Navigate(string navItem)
    {
        _currentNavigation = navItem;
    }

    private void OnViewForm(RunInputFormViewModel inputFormViewModel)
    {
        try
        {
            // Clearing the frame number stops a frame chosen in the previous form from being
            // applied to the newly opened one.
            ViewOptions.FrameNumber = null;
            ActiveInputForm = inputFormViewModel;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private void OnCloseFormView()
    {
        try
        {
            ActiveInputForm = null;
            // Re-running OnParametersSet reloads the form lists, so changes made while the form
            // was open appear in the list.
            this.OnParametersSet();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    private async Task SwitchToSoltaRoMode()
    {
        try
        {
            var showConfirm =
                await _notificationService.ShowConfirm("Switch to SoltaRo Editor",
                    "Are you sure you want to switch to SoltaRo Editor.");

            if (!showConfirm)
                return;

            // After confirmation, the session is switched to admin mode, and the current URL is
            // force-reloaded so the app restarts in editor mode.
            userSession.SetUserMode(UserTypeEnum.Admin);
            NavMgr.NavigateTo(NavMgr.Uri, true);
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    /// <summary>
    ///     Logout the current user.
    /// </summary>
    /// <returns></returns>
    private Task Logout()
    {
        // The audit object context spans the whole logout. When no audit service is injected, the
        // using statement receives null, which C# allows.
        using (_auditService?.SetObjectContext(ObjectCategoryEnum.Administrator, "Logout"))
            try
            {

                // OIDC logins sign out through the identity sign-out endpoint, and other logins
                // through /logout. Both use a full page load so the server handles the request.
                if (_authenticationRepositoryService.IsOidcAuthentication())
                {
                    NavMgr.NavigateTo("MicrosoftIdentity/Account/SignOut", true);
                }
                else
                {
                    NavMgr.NavigateTo("/logout", true);
                }
                
                // The audit message is written after the navigation has been requested.
                _auditService?.LogMessage($"User '{userSession?.UserName}' has been logged out.");
            }
            catch (Exception ex)
            {
                _auditService?.LogError(ex, $"User '{userSession?.UserName}' encountered an error on logout.");
                _notificationService.ShowError(ex);
            }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Detaches the handlers added in OnInitializedAsync.
        _sideBarService.OnShowSideBar -= OnShowSideBar;
        _sideBarService.OnCloseSideBar -= OnCloseSideBar;
        ViewOptions.OnChanged -= ViewOptionsOnOnChanged;
    }
}
