/*
 * Renders the cloud logon page: a logo area and a Login button. Clicking the button leaves the
 * Blazor app for the Microsoft Identity sign-in route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Logon.Cloud;

/// <summary>
/// The cloud logon page: a button that signs in through the Microsoft identity endpoints.
/// </summary>
public class CloudLogonView : ComponentBase
{
    [Inject] private NavigationManager _navigationManager { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "logonview-div-main");
        builder.AddAttribute(2, "class", "login-ui");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "login-context");
        builder.AddMarkupContent(5, "<div class=\"login-logo\"></div>");
        builder.OpenComponent<TelerikButton>(6);
        builder.AddComponentParameter(7, "Id", "loginview_button_login");
        // forceLoad true sends a real browser request, so the server-side sign-in endpoint handles
        // it instead of the client-side router.
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => _navigationManager.NavigateTo("MicrosoftIdentity/Account/SignIn", true)));
        // The button's only content is the text "Login".
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b => b.AddContent(10, "Login")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
