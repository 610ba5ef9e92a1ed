using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem.Native;

/// <summary>
/// The user name field of the native logon form.
/// </summary>
public class UsernameField : ComponentBase
{
    /// <summary>
    /// This must be set before rendering, because AuthUser.UserName is read directly.
    /// </summary>
    [Parameter] public ReportWorqUser AuthUser { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "k-label k-form-label");
        builder.AddContent(2, "User Name");
        builder.CloseElement();
        builder.OpenComponent<TelerikTextBox>(3);
        builder.AddComponentParameter(4, "Id", "loginview_textbox_username");
        builder.AddComponentParameter(5, "Value", AuthUser.UserName);
        // Input writes straight into the shared AuthUser object, so the parent sees the new name
        // without any callback of its own.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => AuthUser.UserName = v));
        builder.CloseComponent();
    }
}
