using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElneNia.SoltaRo.WebApp.UI.ConfigWizard.Controls;

/// <summary>
/// A tile that selects or clears one connection type; a type already configured is shown as such
/// and cannot be selected again.
/// </summary>
public class WizardSelectionItemView : ComponentBase
{
    [Parameter] public WizardSelectionItem Item { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "new-item" + (Item.IsSelected || Item.IsConfigured ? " selected" : "") + (Item.IsConfigured ? " configured" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        // An image name containing "fa " is an icon font class list; otherwise a file under images/administration.
        var isIcon = Item.ImageName.Contains("fa ");
        builder.OpenElement(3, isIcon ? "i" : "img");
        builder.AddAttribute(4, isIcon ? "class" : "src", isIcon ? Item.ImageName : "images/administration/" + Item.ImageName);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "new-item-text");
        builder.AddContent(7, Item.DisplayName + (Item.IsConfigured ? " (configured)" : ""));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void Toggle()
    {
        if (!Item.IsConfigured)
            Item.IsSelected = !Item.IsSelected;
    }
}
