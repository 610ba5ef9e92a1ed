/*
 * Runs the single-tenant authentication step for an on-prem user and then shows the app, an error
 * panel or a waiting screen. OnInitializedAsync sets an audit context and calls AuthenticateUser
 * on a SingleTenantUserSession. A failure keeps the exception message for display and logs and
 * audits it, while success audits the granted access. BuildRenderTree chooses by the session's
 * UserType: a User gets AppBody, an Unauthorized user gets a login-styled panel with the error and
 * a logout button, and any other type sees an "Authenticating..." placeholder. Logout forces a
 * full page load to either the OIDC sign-out endpoint or the local logout route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Pages;

using BusinessLayer.AppServices.Authentication.User;
using Plugin.Common.Application.Audit;
using Plugin.Common.Application.Authentication;
using Microsoft.AspNetCore.Components.Authorization;

public class OnPremAuthorizedAppBodyWrapper : ComponentBase
{
    /// <summary>
    /// Set only when AuthenticateUser throws, and shown as encoded text in the title block of the
    /// unauthorized panel.
    /// </summary>
    public string LoginErrorMessage { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // UserType is read on every render, so the re-render after OnInitializedAsync completes
        // replaces the placeholder with the matching view.
        if (userSession.UserType == UserTypeEnum.User)
        {
            builder.OpenComponent<AppBody>(0);
            builder.CloseComponent();
            return;
        }

        if (userSession.UserType == UserTypeEnum.Unauthorized)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "Id", "logonview-div-main");
            builder.AddAttribute(3, "class", "login-ui");
            builder.AddMarkupContent(4, "<div class=\"area\"><ul class=\"circles\"><li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li>\r\n                <li></li></ul></div>\r\n        ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "login-context");
            builder.AddMarkupContent(7, "<div class=\"login-logo\"></div>\r\n\r\n            ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "title-div");
            builder.AddContent(10, LoginErrorMessage);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n\r\n            ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "logon-credentials-form");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "login-form-buttons");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "style", "display: flex; flex-direction: column; gap: 5px;");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "login-form-buttons");

            builder.OpenComponent<TelerikButton>(20);
            builder.AddComponentParameter(21, "Id", "loginview_button_login");
            builder.AddComponentParameter(22, "ButtonType", Telerik.Blazor.ButtonType.Submit);
            // Clicking the button runs Logout, which leaves the app through a full navigation.
            builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(buttonContent => buttonContent.AddContent(25, "Logout")));
            builder.CloseComponent();

            // These six CloseElement calls close the six elements opened from the panel's outer
            // div inward.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Fallback for any other user type, including while authentication is still in progress.
        builder.AddMarkupContent(26, "<div class=\"soltaro-loading-alwaysvisible\"><div class=\"message\">Authenticating...</div>\r\n        <div class=\"loading\"><img src=\"images/spinner.svg\"></div>\r\n        <div class=\"logo\"><img src=\"images/cw_logo_horizontal_white.svg\"></div></div>");
    }

    protected override async Task OnInitializedAsync()
    {
        // The using disposes the audit context when the method exits, early returns included; with
        // no audit service the value is null, which using accepts.
        using var _ = _auditService?.SetObjectContext(Plugin.Common.Application.Audit.Types.ObjectCategoryEnum.Authentication, "Login");

        // Any other IUserSession implementation returns at once, without auditing or calling the
        // base method.
        if (userSession is SingleTenantUserSession singleTenantUserSession)
        {
            try
            {
                await singleTenantUserSession.AuthenticateUser(_authenticationStateProvider);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Login Error");
                // Only the message is shown to the user; the full exception goes to the logger.
                LoginErrorMessage = ex.Message;
                _auditService?.LogWarning(ex.Message);
                return;
            }
        }
        else
        {
            return;
        }

        // Reached only after AuthenticateUser returned without throwing.
        _auditService?.LogMessage("User '" + userSession.UserName + "' was granted access to SoltaRo using an existing authentication cookie.");
        await base.OnInitializedAsync();
    }

    private Task Logout()
    {
        // forceLoad makes the browser send a real HTTP request, so the server endpoint handles
        // sign-out instead of client-side routing.
        if (_authenticationRepositoryService.IsOidcAuthentication())
        {
            _navigationManager.NavigateTo("MicrosoftIdentity/Account/Signout", true);
        }
        else
        {
            _navigationManager.NavigateTo("logout", true);
        }

        return Task.CompletedTask;
    }


    #region Services
    [Inject] private ILogger _logger { get; set; }
    [Inject] private IAuditService _auditService { get; set; }
    [Inject] private IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }
    [Inject] private AuthenticationStateProvider _authenticationStateProvider { get; set; }
    [Inject] private NavigationManager _navigationManager { get; set; }
    [Inject] private IUserSession userSession { get; set; }
    #endregion
}
