/*
 * Renders a titled password input whose value comes from Value. Changes are reported through
 * ValueChanged, so a parent can bind both with @bind-Value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem.Native;

/// <summary>
/// A password field of the native logon form: a titled input whose text is hidden.
/// </summary>
public class PasswordField : ComponentBase
{
    [Parameter] public string Title { get; set; }
    [Parameter] public string Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "k-label k-form-label");
        builder.AddContent(2, Title);
        builder.CloseElement();
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "k-textbox");
        builder.OpenElement(5, "input");
        // The password type makes the browser hide the typed text.
        builder.AddAttribute(6, "type", "password");
        builder.AddAttribute(7, "class", "k-input-inner");
        builder.AddAttribute(8, "title", Title);
        builder.AddAttribute(9, "value", Value);
        // onchange fires when the input commits its value, not on every keystroke. A value that is
        // not a string is passed on as null.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ValueChanged.InvokeAsync(e.Value as string)));
        builder.CloseElement();
        builder.CloseElement();
    }
}
