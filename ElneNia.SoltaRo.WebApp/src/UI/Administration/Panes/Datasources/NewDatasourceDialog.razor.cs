/*
 * A dialog, built with a hand-written render tree, that lists every datasource connection type the
 * plugin registry knows and lets the user pick one to create. OnInitializedAsync loads the list.
 * BuildRenderTree wraps a dialog in the shared Error component and supplies two fragments, the
 * selectable cards and a Cancel button. Clicking a card closes the dialog with an Ok result whose
 * data is that plugin's stored connection Type. Cancel cancels the dialog. The opener must read
 * the Type from the dialog result.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Telerik.Blazor.Components;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.Datasources;

public class NewDatasourceDialog : ComponentBase
{
    /// <summary>
    /// Starts empty so the card loop has a list to iterate before initialization fills it.
    /// </summary>
    private List<PluginConnectionInfo> _datasourceList = new();

    /// <summary>
    /// Supplied by the hosting dialog through a cascading value; Close and Cancel act on that
    /// dialog instance.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Error>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(errorBuilder =>
        {
            errorBuilder.OpenComponent<MudBlazor.MudDialog>(2);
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

        // Cards appear in the order the registry returns them, without sorting.
        foreach (var newDatasourceItem in _datasourceList)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "new-datasource-item");
            // Each iteration's lambda captures that iteration's item, so each card reports its own
            // connection type.
            builder.AddAttribute(7, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNewDatasource(newDatasourceItem.StoredConnectionType)));

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "new-datasource-image");
            // An ImageName containing "fa " is treated as icon classes for an i element; anything
            // else is a file name, e.g. "sql.png" becomes the src "images/administration/sql.png".
            if (newDatasourceItem.ImageName.Contains("fa "))
            {
                builder.OpenElement(10, "i");
                builder.AddAttribute(11, "class", newDatasourceItem.ImageName);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(12, "img");
                builder.AddAttribute(13, "src", "images/administration/" + newDatasourceItem.ImageName);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "new-datasource-name");
            builder.AddContent(16, newDatasourceItem.ConnectionName);
            builder.CloseElement();

            // The plus icon is static markup, so the whole card, not the icon, handles the click.
            builder.AddMarkupContent(17, "<div class=\"new-datasource-plus\"><i class=\"fa far fa-plus-circle\"></i></div>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The action area only offers Cancel; choosing a type happens by clicking a card.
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
    /// The registry call is synchronous, so the list is filled before the base task completes.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        _datasourceList = PluginFactoryService.GetPluginConnectionInfos();
        return base.OnInitializedAsync();
    }

    void OnCancel()
    {
        MudDialog.Cancel();
    }

    /// <summary>
    /// The Type is returned as the Ok result's data; the caller must cast it back.
    /// </summary>
    void OnNewDatasource(Type type)
    {
        MudDialog.Close(DialogResult.Ok(type));
    }
}
