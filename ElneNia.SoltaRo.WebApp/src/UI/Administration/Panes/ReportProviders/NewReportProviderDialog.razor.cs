/*
 * A dialog, built with a hand-written render tree, that lists the registered source report
 * provider plugins by name and lets the user pick one to add. OnInitializedAsync fetches the
 * provider infos from the plugin registry. BuildRenderTree places a dialog inside the shared Error
 * component, with one fragment for the clickable cards and one for a Cancel button. A card click
 * closes the dialog with an Ok result carrying that provider's settings Type, while Cancel cancels
 * it. The layout and CSS classes match the datasource dialog's.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Telerik.Blazor.Components;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.ReportProviders;

public class NewReportProviderDialog : ComponentBase
{
    /// <summary>
    /// Empty until initialization, so the sorted loop has a list to iterate on any early render.
    /// </summary>
    private List<PluginSourceReportProviderInfo> _reportProviderList = new();

    /// <summary>
    /// Cascaded from the hosting dialog; its Close and Cancel report the user's choice back to
    /// whoever opened it.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorBuilder =>
        {
            errorBuilder.OpenComponent<MudBlazor.MudDialog>(2);
            // Uses the datasource dialog's CSS class names, so styles written for one apply to
            // both.
            errorBuilder.AddComponentParameter(3, "Class", "new-datasource-dialog");
            errorBuilder.AddAttribute(4, "DialogContent", (RenderFragment)BuildDialogContent);
            errorBuilder.AddAttribute(5, "DialogActions", (RenderFragment)BuildDialogActions);
            errorBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"administration-header\">Select a datasource connection to create</div>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "administration-scrollable-body");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "new-datasource-container");

        // Sorted by provider name with the default string comparer on every render; the stored
        // list itself keeps registry order.
        foreach (var reportProviderItem in _reportProviderList.OrderBy(x => x.SourceReportProviderName))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "new-datasource-item");
            // Each loop pass captures its own item, so a click returns the settings Type of the
            // card that was clicked.
            builder.AddAttribute(7, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNewReportProvider(reportProviderItem.ProviderSettingsType)));

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "new-datasource-image");
            // ImageName values containing "fa " become an i element's classes; any other value is
            // a file under images/administration/, e.g. "ssrs.png" gives
            // "images/administration/ssrs.png".
            if (reportProviderItem.ImageName.Contains("fa "))
            {
                builder.OpenElement(10, "i");
                builder.AddAttribute(11, "class", reportProviderItem.ImageName);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(12, "img");
                builder.AddAttribute(13, "src", "images/administration/" + reportProviderItem.ImageName);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "new-datasource-name");
            builder.AddContent(16, reportProviderItem.SourceReportProviderName);
            builder.CloseElement();

            // The plus icon is fixed markup inside the card; the click handler sits on the whole
            // card div.
            builder.AddMarkupContent(17, "<div class=\"new-datasource-plus\"><i class=\"fa far fa-plus-circle\"></i></div>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Only a Cancel button is shown, since a selection closes the dialog directly.
    /// </summary>
    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddComponentParameter(2, "ButtonType", Telerik.Blazor.ButtonType.Button);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, "Cancel")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loaded synchronously from the registry before the base task is returned.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        _reportProviderList = PluginFactoryService.GetPluginSourceReportProviderInfos();
        return base.OnInitializedAsync();
    }

    void OnCancel()
    {
        MudDialog.Cancel();
    }

    /// <summary>
    /// The caller reads the chosen settings Type from the Ok result's data and must cast it.
    /// </summary>
    void OnNewReportProvider(Type type)
    {
        MudDialog.Close(DialogResult.Ok(type));
    }
}
