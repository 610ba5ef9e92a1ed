/*
 * This is a Blazor administration pane for a report provider, and it builds its markup by hand
 * through RenderTreeBuilder rather than Razor. On initialization it loads the settings stored for
 * InstanceId and assigns that same object to the base class field as well. The render tree has a
 * loader overlay, a toolbar with save, test-connection and help buttons, and a scrollable property
 * list. The list's rows bind a checkbox and a text box directly to the loaded settings object, so
 * edits change that object in place.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.UI;
using Telerik.Blazor.Components;
using Category = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category;
using CheckboxWithLabel = ElneNia.SoltaRo.Web.Common.UI.Controls.CheckboxWithLabel;
using PropertyList = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList;
using Row = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row;

namespace ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider.UI;

public class AppFolderReportsView : BaseReportProviderAdministrationPane
{
    /// <summary>
    /// The host component sets this before OnInitializedAsync runs, and that method uses it to pick
    /// which provider instance's settings to load.
    /// </summary>
    [Parameter]
    public string InstanceId { get; set; }

    /// <summary>
    ///     Settings of the application folder report provider
    /// </summary>
    protected AppFolderReportProviderSettings _providerSettings;

    #region Overrides of BaseReportProviderAdministrationPane

    /// <inheritdoc />
    protected override Task OnInitializedAsync()
    {
        // The settings must be loaded here, before the first render, because BuildSettingsRows
        // reads _providerSettings without a null check.
        _providerSettings = _sourceReportRepositoryService
            .GetSourceReportProviderSettings<AppFolderReportProviderSettings>(InstanceId);
        // Both fields refer to one object, so edits made through the form's bindings are also
        // visible through the base class field.
        _baseProviderSettings = _providerSettings;

        return base.OnInitializedAsync();
    }

    #endregion

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals so that Blazor's diffing sees the same source
        // positions on every render. The gaps (2, 8, 15, 21, 23, 28) do no harm.
        builder.OpenComponent<TelerikLoaderContainer>(0);
        // LoadingVisible is read at render time, so the overlay only changes when the pane
        // re-renders.
        builder.AddComponentParameter(1, "Visible", LoadingVisible);
        builder.CloseComponent();

        builder.OpenComponent<TelerikToolBar>(3);
        // The toolbar's items come from a separate method cast to RenderFragment, which gets its
        // own builder when the toolbar renders its content.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildToolBarContent);
        builder.CloseComponent();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "administration-scrollable-body");
        builder.OpenComponent<PropertyList>(31);
        builder.AddComponentParameter(32, "Width", "800px");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)BuildPropertyListContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildToolBarContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolBarTemplateItem>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(7, "<div class=\"toolbar-title\"><img src=\"images/administration/ibm.png\"></div>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(9);
        // IsSaveEnabled is evaluated on each render, so the button's enabled state lags until the
        // next re-render.
        builder.AddComponentParameter(10, "Enabled", IsSaveEnabled);
        // Creating the callback with this as receiver makes the pane re-render after OnSaveChanges
        // completes.
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveChanges));
        builder.AddComponentParameter(12, "Title", "Save Changes");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(buttonBuilder =>
            buttonBuilder.AddMarkupContent(14, "<i class=\"fa far fa-floppy-disk\"></i>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(16);
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTest));
        builder.AddComponentParameter(18, "Title", "Test Connection");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(buttonBuilder =>
            buttonBuilder.AddMarkupContent(20, "<i class=\"fa far fa-check\"></i> Test Connection")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarSeparator>(22);
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(24);
        // An async lambda wraps the handler because OnLaunchHelp needs an address argument that
        // the click event does not supply.
        builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
            async () => await OnLaunchHelp("https://docs.elnenia.com/soltaro/docs/report-providers-overview")));
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(buttonBuilder =>
            buttonBuilder.AddMarkupContent(27, "<i class=\"fa far fa-question\"></i>")));
        builder.CloseComponent();
    }

    private void BuildPropertyListContent(RenderTreeBuilder builder)
    {
        // The single category groups every settings row under one titled section of the property
        // list.
        builder.OpenComponent<Category>(34);
        builder.AddComponentParameter(35, "Title", "Report Provider Settings");
        builder.AddAttribute(36, "ChildContent", (RenderFragment)BuildSettingsRows);
        builder.CloseComponent();
    }

    private void BuildSettingsRows(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Row>(37);
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<CheckboxWithLabel>(39);
            // Value and ValueChanged form a manual two-way binding: the callback writes straight
            // into the settings object, and the re-render it triggers feeds the new value back in.
            rowBuilder.AddComponentParameter(40, "Value", _providerSettings.Enabled);
            rowBuilder.AddComponentParameter(41, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => _providerSettings.Enabled = value));
            rowBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(labelBuilder =>
                labelBuilder.AddContent(43, "Enable report provider")));
            rowBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Row>(45);
        builder.AddComponentParameter(46, "Title", "Report Provider Name");
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<TelerikTextBox>(48);
            rowBuilder.AddComponentParameter(49, "Value", _providerSettings.RootDisplayName);
            rowBuilder.AddComponentParameter(50, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _providerSettings.RootDisplayName = value));
            // ValueExpression identifies the bound property to the text box, for example for
            // validation messages. The checkbox row passes none.
            rowBuilder.AddComponentParameter(51, "ValueExpression",
                (Expression<Func<string>>)(() => _providerSettings.RootDisplayName));
            rowBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
