/*
 * Lays out the staff console by writing its render tree by hand: an error notification, a header
 * with logout and help buttons, a content area with a toolbar and a left-side tab strip, and a
 * footer with version and signed-in user. BuildRenderTree calls the four build methods in that
 * order, which also fixes their order in the DOM. The notification component is captured during
 * rendering and, after each render, handed to the injected notification service, which the logout
 * and help handlers use to report exceptions.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Staff;

public class StaffView : LayoutComponentBase
{
    /// <summary>
    /// Filled by the reference capture in BuildNotification, so it is null until the first render
    /// has run, which is why it is handed to the service in OnAfterRenderAsync and not during
    /// initialization.
    /// </summary>
    private Telerik.Blazor.Components.TelerikNotification _notificationReference;

    [Inject]
    private IJSRuntime _jsRuntime { get; set; }
    [Inject]
    private NavigationManager NavMgr { get; set; }
    [Inject]
    private IUserSession userSession { get; set; }
    [Inject]
    private IUserNotifyService _notificationService { get; set; }

    public string VersionNumber { get; set; } = $" Version: {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}";

    /// <summary>
    /// Each build method uses its own range of sequence numbers (0 to 13, 20 to 47, 50 to 67, 70 to
    /// 82); Blazor diffs frames by these numbers, so they must stay fixed literals that never
    /// depend on data or loop counters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        BuildNotification(builder);
        BuildHeader(builder);
        BuildContent(builder);
        BuildFooter(builder);
    }

    private void BuildNotification(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikNotification>(0);
        builder.AddComponentParameter(1, "Class", "error-notification");
        // A zero animation duration makes each message appear at once at the top right.
        builder.AddComponentParameter(2, "AnimationDuration", 0);
        builder.AddComponentParameter(3, "AnimationType", AnimationType.PushDown);
        builder.AddComponentParameter(4, "HorizontalPosition", NotificationHorizontalPosition.Right);
        builder.AddComponentParameter(5, "VerticalPosition", NotificationVerticalPosition.Top);
        // Each message renders as a paragraph holding NotificationModel.Text inside a clickable
        // div.
        builder.AddComponentParameter(6, "Template", (RenderFragment<NotificationModel>)(context => alert =>
        {
            alert.OpenElement(7, "div");
            alert.AddAttribute(8, "class", "error-notification-alert");
            // This onclick value is plain attribute text, not a .NET handler, so the click runs
            // only in the browser: jQuery's $ finds the enclosing notification container and hides
            // it, which works only while jQuery is loaded on the page.
            alert.AddAttribute(9, "onclick", "$(this).closest('.k-notification-container').parent().parent().hide()");
            alert.OpenElement(10, "p");
            alert.AddAttribute(11, "class", "error-notification-alert-message");
            alert.AddContent(12, context.Text);
            alert.CloseElement();
            alert.CloseElement();
        }));
        // Reference captures run as part of rendering, so the field is set before
        // OnAfterRenderAsync passes it on.
        builder.AddComponentReferenceCapture(13, value => _notificationReference = (TelerikNotification)value);
        builder.CloseComponent();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "header");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "header-container");
        // Markup content is inserted as raw HTML without encoding; both strings here are
        // constants.
        builder.AddMarkupContent(24, "<div Id=\"mainview_div_logo\" class=\"logo\" align=\"center\"><img></div>");
        builder.AddMarkupContent(25, "<span Id=\"mainview_div_apptitle\" class=\"app-bar-title\">Staff Console</span>");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "app-bar-buttons");

        builder.OpenComponent<TelerikButton>(28);
        builder.AddComponentParameter(29, "FillMode", "outline");
        builder.AddComponentParameter(30, "Rounded", "full");
        builder.AddComponentParameter(31, "Size", "md");
        builder.AddComponentParameter(32, "Class", "app-bar-btn app-bar-avatar-btn");
        builder.AddComponentParameter(33, "Title", "Logout");
        builder.AddComponentParameter(34, "Id", "mainview_button_logout");
        // Creating the callback with this as receiver makes the view re-render after Logout
        // returns.
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
        builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(icon =>
            icon.AddMarkupContent(37, "<i class=\"fa-regular fa-arrow-right-from-bracket\"></i>")));
        builder.CloseComponent();

        builder.OpenComponent<TelerikButton>(38);
        builder.AddComponentParameter(39, "FillMode", "outline");
        builder.AddComponentParameter(40, "Rounded", "full");
        builder.AddComponentParameter(41, "Size", "md");
        builder.AddComponentParameter(42, "Class", "app-bar-btn app-bar-info-btn");
        builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LaunchHelp));
        builder.AddComponentParameter(44, "Id", "mainview_button_launchhelp");
        builder.AddComponentParameter(45, "Title", "Help");
        builder.AddComponentParameter(46, "ChildContent", (RenderFragment)(icon =>
            icon.AddMarkupContent(47, "<i class=\"fa fas fa-question\"></i>")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "content");
        builder.OpenComponent<MudLayout>(52);
        builder.AddComponentParameter(53, "Class", "content");
        builder.AddComponentParameter(54, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenElement(55, "div");
            layout.AddAttribute(56, "class", "staff-container");

            layout.OpenComponent<TelerikToolBar>(57);
            layout.AddComponentParameter(58, "ChildContent", (RenderFragment)(toolBar =>
            {
                toolBar.OpenComponent<ToolBarButton>(59);
                toolBar.AddComponentParameter(60, "ChildContent", (RenderFragment)(label => label.AddContent(61, "Refresh")));
                toolBar.CloseComponent();
                toolBar.OpenComponent<ToolBarSeparator>(62);
                toolBar.CloseComponent();
            }));
            layout.CloseComponent();

            layout.OpenComponent<TelerikTabStrip>(63);
            // With PersistTabContent false the tab strip removes inactive tabs' content from the
            // DOM, and each change of selected tab is passed to OnActiveTabChanged.
            layout.AddComponentParameter(64, "PersistTabContent", false);
            layout.AddComponentParameter(65, "TabPosition", TabPosition.Left);
            layout.AddComponentParameter(66, "Class", "staff-tenants-tabstrip");
            layout.AddComponentParameter(67, "ActiveTabIndexChanged", EventCallback.Factory.Create<int>(this, OnActiveTabChanged));
            layout.CloseComponent();

            layout.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "footer");

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "Id", "mainview_div_footer_version");
        builder.AddAttribute(74, "class", "footer-versioninfo");
        builder.AddContent(75, VersionNumber);
        builder.CloseElement();

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "Id", "mainview_div_footer_userinfo");
        builder.AddAttribute(78, "class", "footer-userinfo");
        // The session id goes into the title attribute as a hover tooltip, while AddContent
        // HTML-encodes the user name before it is shown.
        builder.AddAttribute(79, "title", userSession.SessionId);
        builder.AddMarkupContent(80, "Logged in user: ");
        builder.AddContent(81, userSession.UserName);
        builder.CloseElement();

        // The filler div sits between the user info and the license div, which is emitted empty
        // here.
        builder.AddMarkupContent(82, "<div class=\"footer-filler\"></div>\r\n    <div Id=\"mainview_div_footer_license\" class=\"footer-license\"></div>");
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Treats the first tab as active at start-up by sending index 0 through the same handler
        // the tab strip calls.
        OnActiveTabChanged(0);
        await base.OnInitializedAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render, not only the first, so the service is pointed at this view's
        // notification again each time the view re-renders.
        _notificationService.Notification = _notificationReference;
        await base.OnAfterRenderAsync(firstRender);
    }

    private void OnActiveTabChanged(int index)
    {
    }

    private Task Logout()
    {
        try
        {
            // Globals.ApplicationMode picks the sign-out route, and forceLoad true makes the
            // browser issue a full request so a server endpoint, not the Blazor router, handles
            // it.
            if (Globals.ApplicationMode == ApplicationModeEnum.WebAuthentication)
            {
                NavMgr.NavigateTo("MicrosoftIdentity/Account/SignOut", true);
            }
            else
            {
                NavMgr.NavigateTo("/logout", true);
            }
        }
        catch (Exception ex)
        {
            // Errors are shown in the notification instead of being thrown, and the method still
            // returns a completed task.
            _notificationService.ShowError(ex);
        }

        return Task.CompletedTask;
    }

    private async Task LaunchHelp()
    {
        try
        {
            // Calls the browser's window.open through JS interop to show help in a new tab; a
            // failed interop call is caught below and shown as an error notification.
            await _jsRuntime.InvokeVoidAsync("open", "https://docs.vendor.example/help", "_blank");
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }
}
