/*
 * Renders a fixed property list holding one "Beta Features" category with a single row titled
 * "None at this time." Each component is opened, given its parameters, filled through a
 * ChildContent render fragment and then closed, so every Open call needs a matching Close in
 * reverse order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;

public class BetaFeaturesView : ComponentBase
{
    [Parameter] public CommonSettings Settings { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyListControls.PropertyList>(0);
        // The lambda does not run here. PropertyList invokes it when it renders its own child
        // content, and Category does the same with the inner fragment.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(listBuilder =>
        {
            listBuilder.OpenComponent<PropertyListControls.Category>(2);
            listBuilder.AddComponentParameter(3, "Title", "Beta Features");
            listBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(categoryBuilder =>
            {
                categoryBuilder.OpenComponent<PropertyListControls.Row>(5);
                categoryBuilder.AddComponentParameter(6, "Title", "None at this time.");
                categoryBuilder.CloseComponent();
            }));
            listBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
