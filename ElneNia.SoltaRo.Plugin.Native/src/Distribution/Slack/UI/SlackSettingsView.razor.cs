/*
 * Renders, in code, the Slack distributor's admin pane: a loader, a toolbar, and a property list
 * whose three rows bind two-way to one settings object. OnInitializedAsync fetches that object
 * from DistributorService and shares it with the base class; each edit writes straight into it
 * through a ValueChanged callback, and the base's save and test handlers then act on those edits.
 * BuildRenderTree draws the outer frame and hands the toolbar's child content to
 * BuildToolBarContent, whose sequence numbers fill the gap in the outer numbering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.UI;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using System.Linq.Expressions;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.Plugin.Native.Distribution.Slack.UI;

/// <summary>
/// Admin pane for the Slack distributor: enable, access token and API address, plus save, test and
/// help buttons.
/// </summary>
public class SlackSettingsView : BaseDistributorAdministrationPane
{
    /// <summary>
    /// Fixed help page passed to OnLaunchHelp by the toolbar's help button.
    /// </summary>
    private const string HelpUrl = "https://docs.example/docs/slack";

    /// <summary>
    /// Null until OnInitializedAsync runs; the render code dereferences it with the null-forgiving
    /// operator.
    /// </summary>
    protected SlackDistributorSettings? _distributorSettings = null;

    [Parameter]
    public string? DistributorId { get; set; }

    /// <summary>
    /// The shared base field must point at the same settings object so that the base save and test
    /// actions act on the instance this pane edits.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        _distributorSettings = DistributorService.GetDistributorSettings<SlackDistributorSettings>();
        _baseDistributorSettings = _distributorSettings;

        return base.OnInitializedAsync();
    }

    /// <summary>
    /// Sequence numbers 5 to 27 belong to BuildToolBarContent, so the numbering here resumes at 28;
    /// keep the two ranges disjoint when adding elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikLoaderContainer>(0);
        // Shows the loader while the base class's LoadingVisible is true.
        builder.AddComponentParameter(1, "Visible", LoadingVisible);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n");
        builder.OpenComponent<TelerikToolBar>(3);
        // The toolbar body is a method group cast to RenderFragment, so BuildToolBarContent runs
        // whenever the toolbar renders its content and reads IsSaveEnabled afresh each time.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildToolBarContent);
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\r\n");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "administration-scrollable-body");
        builder.OpenComponent<PropertyListControls.PropertyList>(31);
        builder.AddComponentParameter(32, "Width", "800px");
        // Each nested fragment gets its own builder (list, category, row) but continues the outer
        // numbering upward from 34, so no two elements share a sequence number.
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(list =>
        {
            list.OpenComponent<PropertyListControls.Category>(34);
            list.AddComponentParameter(35, "Title", "Distributor Settings");
            list.AddAttribute(36, "ChildContent", (RenderFragment)(category =>
            {
                category.OpenComponent<PropertyListControls.Row>(37);
                category.AddAttribute(38, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<CheckboxWithLabel>(39);
                    // The null-forgiving operator assumes initialisation has loaded settings
                    // before the first render that reaches this row.
                    row.AddComponentParameter(40, "Value", _distributorSettings!.Enabled);
                    // The callback only sets the property on the shared settings object;
                    // persisting it is left to the save button.
                    row.AddComponentParameter(41, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => _distributorSettings!.Enabled = value));
                    row.AddAttribute(42, "ChildContent",
                        (RenderFragment)(label => label.AddContent(43, "Enable distributor")));
                    row.CloseComponent();
                }));
                category.CloseComponent();
                category.OpenComponent<PropertyListControls.Row>(44);
                category.AddComponentParameter(45, "Title", "Access Token");
                category.AddAttribute(46, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<TelerikTextBox>(47);
                    row.AddComponentParameter(48, "Value", _distributorSettings!.AccessToken);
                    // Creating the callback with this as receiver makes the pane re-render after
                    // each change, so the save button's state can update.
                    row.AddComponentParameter(49, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _distributorSettings!.AccessToken = value));
                    // ValueExpression names the bound property, as Blazor input bindings expect
                    // for validation; the trailing null-forgiving operator only silences the
                    // nullable warning on AccessToken.
                    row.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => _distributorSettings!.AccessToken!));
                    row.CloseComponent();
                }));
                category.CloseComponent();
                category.OpenComponent<PropertyListControls.Row>(51);
                category.AddComponentParameter(52, "Title", "Slack API Address");
                category.AddAttribute(53, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<TelerikTextBox>(54);
                    // CreateClient in the distributor trims and re-adds a trailing slash on this
                    // address, so one is optional here.
                    row.AddComponentParameter(55, "Value", _distributorSettings!.ApiUrl);
                    row.AddComponentParameter(56, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _distributorSettings!.ApiUrl = value));
                    row.AddComponentParameter(57, "ValueExpression", (Expression<Func<string>>)(() => _distributorSettings!.ApiUrl));
                    row.CloseComponent();
                }));
                category.CloseComponent();
            }));
            list.CloseComponent();
        }));
        // Closes the PropertyList and then the div, in reverse of their opening order.
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the toolbar: a title icon, then save (enabled only when the base reports changes),
    /// test, and help buttons.
    /// </summary>
    private void BuildToolBarContent(RenderTreeBuilder toolbar)
    {
        toolbar.OpenComponent<ToolBarTemplateItem>(5);
        toolbar.AddAttribute(6, "ChildContent", (RenderFragment)(item =>
            item.AddMarkupContent(7, "<div class=\"toolbar-title\"><i class=\"fa far fa-folder-tree\"></i></div>")));
        toolbar.CloseComponent();
        toolbar.AddMarkupContent(8, "\r\n\r\n    ");

        toolbar.OpenComponent<ToolBarButton>(9);
        // IsSaveEnabled is read at render time, so the button's state changes only when the pane
        // re-renders, as it does after a ValueChanged callback.
        toolbar.AddComponentParameter(10, "Enabled", IsSaveEnabled);
        toolbar.AddComponentParameter(11, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnSaveChanges)));
        toolbar.AddComponentParameter(12, "Title", "Save Changes");
        toolbar.AddAttribute(13, "ChildContent", (RenderFragment)(button =>
            button.AddMarkupContent(14, "<i class=\"fa far fa-floppy-disk\"></i>")));
        toolbar.CloseComponent();
        toolbar.AddMarkupContent(15, "\r\n    ");

        // Test has no Enabled parameter, so it stays clickable whether or not there are unsaved
        // edits.
        toolbar.OpenComponent<ToolBarButton>(16);
        toolbar.AddComponentParameter(17, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnTest)));
        toolbar.AddComponentParameter(18, "Title", "Test");
        toolbar.AddAttribute(19, "ChildContent", (RenderFragment)(button =>
            button.AddMarkupContent(20, "<i class=\"fa far fa-check\"></i> Test Connection")));
        toolbar.CloseComponent();
        toolbar.AddMarkupContent(21, "\r\n\r\n    ");

        toolbar.OpenComponent<ToolBarSeparator>(22);
        toolbar.CloseComponent();
        toolbar.AddMarkupContent(23, "\r\n    ");

        toolbar.OpenComponent<ToolBarButton>(24);
        // Opens the fixed help page through the base class's launcher.
        toolbar.AddComponentParameter(25, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () => await OnLaunchHelp(HelpUrl))));
        toolbar.AddAttribute(26, "ChildContent", (RenderFragment)(button =>
            button.AddMarkupContent(27, "<i class=\"fa far fa-question\"></i>")));
        toolbar.CloseComponent();
    }
}
