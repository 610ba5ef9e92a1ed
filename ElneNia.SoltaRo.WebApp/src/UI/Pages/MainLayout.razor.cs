/*
 * Builds the app's root layout by hand with a RenderTreeBuilder, nesting an error component, the
 * Telerik root, the MudBlazor providers, the Blazor reconnect modal and a style tag that hides the
 * loading message once this layout renders. It then picks one body in order: a restart screen, the
 * JobRig body, the on-prem setup wizard, or an AuthorizeView whose two fragments choose content by
 * application mode. ShowWizard is set once in OnInitializedAsync from the permission sets and the
 * stored settings. ShowAuthenticationSettings is flipped by a button that appears only when
 * IsLocalhost is true, and while set it swaps the on-prem logon view for the localhost
 * authentication settings view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.WebApp.UI.ConfigWizard;
using ElneNia.SoltaRo.WebApp.UI.Logon.Cloud;
using ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Pages;

[IgnoreAntiforgeryToken]
public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Set in OnInitializedAsync; when true in OnPrem mode the wizard replaces the whole
    /// authorization flow.
    /// </summary>
    public bool ShowWizard { get; set; }

    /// <summary>
    /// Flipped by ToggleShowAuthenticationSettings and read only in the not-authorized branch, and
    /// only when IsLocalhost is also true.
    /// </summary>
    public bool ShowAuthenticationSettings { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match frames between renders; the
    /// nesting is Error, then TelerikRootComponent, then BuildRootContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorContent =>
        {
            errorContent.OpenComponent<TelerikRootComponent>(2);
            errorContent.AddAttribute(3, "ChildContent", (RenderFragment)BuildRootContent);
            errorContent.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildRootContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudThemeProvider>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n        ");
        builder.OpenComponent<MudBlazor.MudDialogProvider>(6);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n        ");
        builder.OpenComponent<MudBlazor.MudSnackbarProvider>(8);
        builder.CloseComponent();
        builder.OpenComponent<MudBlazor.MudPopoverProvider>(42);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n        ");

        // Reconnect modal used by the Blazor circuit.
        builder.OpenElement(10, "div");
        // Blazor's client script finds this id and switches classes on it as the circuit drops,
        // fails or is rejected, and the inner show, failed and rejected blocks are styled for each
        // state.
        builder.AddAttribute(11, "id", "components-reconnect-modal");
        builder.AddAttribute(12, "class", "my-reconnect-modal components-reconnect-hide");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "show");
        builder.AddMarkupContent(15, "<img src=\"images/cw_logo_dots_fullcolor.svg\">\r\n                Reconnecting to SoltaRo...\r\n                ");
        builder.OpenComponent<TelerikLoader>(16);
        builder.AddComponentParameter(17, "Size", "lg");
        builder.AddComponentParameter(18, "Visible", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n            ");
        // Both the failed and rejected blocks offer a button that reloads the page through
        // history.go(0), which starts a new circuit.
        builder.AddMarkupContent(20, "<div class=\"failed\"><img src=\"images/cw_logo_dots_fullcolor.svg\">\r\n                <button onclick=\"history.go(0)\"><i class=\"far fa-rotate-right fa-7x\"></i></button></div>\r\n            ");
        builder.AddMarkupContent(21, "<div class=\"rejected\"><img src=\"images/cw_logo_dots_fullcolor.svg\">\r\n                <button onclick=\"history.go(0)\"><i class=\"far fa-rotate-right fa-7x\"></i></button></div>");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n\r\n        ");
        // The style tag is emitted only when this layout renders, so the loading message
        // disappears at that moment, which is why it has to stay inline.
        builder.AddMarkupContent(23, "<style>\r\n            /* DO NOT MOVE THIS TO A CSS FILE. It's here to determine when this component loads */\r\n            /* hide the loading message */\r\n            .soltaro-loading {\r\n                display: none;\r\n            }\r\n        </style>");

        // The restart check runs first and returns, so nothing else, including authorization,
        // renders while the app restarts.
        if (Program.IsAppRestarting)
        {
            builder.AddMarkupContent(24, "<div class=\"soltaro-loading-alwaysvisible\"><div class=\"message\">Restarting...</div>\r\n                <div class=\"loading\"><img src=\"images/spinner.svg\"></div>\r\n                <div class=\"logo\"><img src=\"images/cw_logo_horizontal_white.svg\"></div></div>");
            return;
        }

        // In JobRig mode the body is rendered here without an AuthorizeView around it.
        if (Globals.ApplicationMode == ApplicationModeEnum.JobRig)
        {
            builder.OpenComponent<JobRigAppBody>(25);
            builder.CloseComponent();
            return;
        }

        // The wizard only applies in OnPrem mode, and it is shown before any authorization check.
        if (Globals.ApplicationMode == ApplicationModeEnum.OnPrem && ShowWizard)
        {
            builder.OpenComponent<WizardBody>(26);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<AuthorizeView>(27);
        // The authentication state passed in is not used; both fragments decide what to render
        // from the application mode alone.
        builder.AddAttribute(28, "Authorized", (RenderFragment<AuthenticationState>)(context => BuildAuthorizedContent));
        builder.AddAttribute(32, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => BuildNotAuthorizedContent));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the body for Cloud, OnPrem or JobRig; any other mode renders nothing.
    /// </summary>
    private void BuildAuthorizedContent(RenderTreeBuilder builder)
    {
        if (Globals.ApplicationMode == ApplicationModeEnum.Cloud)
        {
            builder.OpenComponent<CloudAuthorizedAppBody>(29);
            builder.CloseComponent();
            return;
        }

        if (Globals.ApplicationMode == ApplicationModeEnum.OnPrem)
        {
            builder.OpenComponent<OnPremAuthorizedAppBodyWrapper>(30);
            builder.CloseComponent();
            return;
        }

        if (Globals.ApplicationMode == ApplicationModeEnum.JobRig)
        {
            builder.OpenComponent<JobRigAppBody>(31);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Cloud mode always gets the cloud logon view; otherwise a local user who has toggled the flag
    /// sees the settings view, whose close callback toggles it back.
    /// </summary>
    private void BuildNotAuthorizedContent(RenderTreeBuilder builder)
    {
        if (Globals.ApplicationMode == ApplicationModeEnum.Cloud)
        {
            builder.OpenComponent<CloudLogonView>(33);
            builder.CloseComponent();
            return;
        }

        if (IsLocalhost() && ShowAuthenticationSettings)
        {
            builder.OpenComponent<LocalhostAuthenticationSettingsView>(34);
            builder.AddComponentParameter(35, "OnCloseAuthenticationSettings", EventCallback.Factory.Create(this, ToggleShowAuthenticationSettings));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<OnPremLogonView>(36);
        builder.CloseComponent();

        // The settings button sits after the on-prem logon view; clicking it flips the flag, and
        // the callback bound to this component re-renders it into the settings view.
        if (IsLocalhost())
        {
            builder.OpenComponent<TelerikButton>(37);
            builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShowAuthenticationSettings));
            builder.AddComponentParameter(39, "Title", "Authentication Settings");
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(buttonContent =>
                buttonContent.AddMarkupContent(41, "<i class=\"localhost-authentication-settings-icon fa far fa-users-gear\"></i>")));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// GetService returns null when no authentication repository is registered, and ShowWizard then
    /// stays false. With zero permission sets the wizard shows whatever InWizard says; with some
    /// permission sets InWizard decides.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        var authenticationRepositoryService = _serviceProvider.GetService<Plugin.Common.Application.Authentication.IAuthenticationRepositoryService>();

        if (authenticationRepositoryService != null)
        {
            var hasPermissionSets = authenticationRepositoryService.GetPermissionSets().Any();
            ShowWizard = !hasPermissionSets || _settingsRepositoryService.GetSettings().InWizard;
        }

        return base.OnInitializedAsync();
    }

    private bool IsLocalhost()
    {
        // If we're running a local SoltaRo_OnPrem instance, then
        // open the Authentication settings dialog when they click the menu item.
        // The base address is the one the browser reports, so a known remote address of the
        // connection must be a loopback address too.
        var baseUri = new Uri(_navigationManager.BaseUri);
        // With no HttpContext available the remote address is null, and only the loopback base URI
        // is checked; a loopback base URI with a remote address on another host gives false.
        var remoteAddress = _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.Connection.RemoteIpAddress;
        return baseUri.IsLoopback && (remoteAddress == null || IPAddress.IsLoopback(remoteAddress));
    }

    private void ToggleShowAuthenticationSettings()
    {
        // Called both from the settings button and from the settings view's close callback.
        ShowAuthenticationSettings = !ShowAuthenticationSettings;
    }

    #region Services
    /// <summary>
    /// Injected by Blazor; _serviceProvider is used for lookups that may be absent, such as the
    /// authentication repository and the HTTP context accessor.
    /// </summary>
    [Inject] private NavigationManager _navigationManager { get; set; }
    [Inject] private Plugin.Common.Application.Settings.ISettingsRepositoryService _settingsRepositoryService { get; set; }
    [Inject] private IServiceProvider _serviceProvider { get; set; }

    #endregion
}
