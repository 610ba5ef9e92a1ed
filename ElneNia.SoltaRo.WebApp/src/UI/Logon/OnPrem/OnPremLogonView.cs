/*
 * Picks the on-prem logon form on every render. Without OIDC it shows the native logon view. With
 * OIDC it shows a Login button that forces a browser load of the Microsoft Identity sign-in route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem.Native;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem;

/// <summary>
/// The on-prem logon page: the native logon form, or with OIDC a button that signs in at the
/// identity provider.
/// </summary>
public class OnPremLogonView : ComponentBase
{
    [Inject] private IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }
    [Inject] private NavigationManager _navigationManager { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Checked on each render, so the branch follows the current authentication setting.
        if (!_authenticationRepositoryService.IsOidcAuthentication())
        {
            // The native branch uses sequence 0, and the OIDC branch starts at 1, so the renderer
            // treats the two as different content.
            builder.OpenComponent<NativeLogonView>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "id", "logonview-div-main");
        builder.AddAttribute(3, "class", "login-ui");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-context");
        builder.AddMarkupContent(6, "<div class=\"login-logo\"></div>");
        builder.OpenComponent<TelerikButton>(7);
        builder.AddComponentParameter(8, "Id", "loginview_button_login");
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => _navigationManager.NavigateTo("MicrosoftIdentity/Account/SignIn", true)));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(11, "Login")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
