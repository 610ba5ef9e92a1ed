/*
 * Renders the administration pane for a SharePoint report provider: a toolbar with save,
 * connection-test and help actions, and a property list that edits the provider's enabled flag and
 * display name and links to the Microsoft 365 app-registration page. On initialization it loads
 * the settings for InstanceId, shares that object with the base pane, and checks whether a "graph"
 * token is stored; a warning icon sits beside the link while none is. The token service's update
 * event repeats that check and re-renders, so the warning clears or appears without reloading the
 * pane.
 */
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Components;

namespace ElneNia.SoltaRo.Plugin.Office365.SourceReportProvider.UI;
/// <summary>
/// Edits the settings in place through two-way bindings; loading state, saving and testing come
/// from the base pane through LoadingVisible, IsSaveEnabled, OnSaveChanges and OnTest.
/// </summary>
public class SharePointReportsView : BaseReportProviderAdministrationPane
{
    /// <summary>
    /// Assigned synchronously at the start of OnInitializedAsync, which runs before the first
    /// render, so BuildRenderTree dereferences it without a null check.
    /// </summary>
    protected SharePointReportProviderSettings _providerSettings;

    /// <summary>
    /// The integer passed first to each builder call is a sequence number the Blazor diff uses to
    /// match frames between renders; each value must stay fixed for its position and increase in
    /// order, so new frames need fresh numbers rather than reused ones.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Telerik.Blazor.Components.TelerikLoaderContainer>(0);
        // The loader overlay follows the base pane's LoadingVisible flag, read again on every
        // render.
        __builder.AddComponentParameter(1, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(base.LoadingVisible));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\r\n");
        __builder.OpenComponent<Telerik.Blazor.Components.TelerikToolBar>(3);
        // Nested RenderFragment lambdas supply each component's ChildContent; each builder
        // parameter belongs to one nesting level, and frames must be written to the builder of the
        // level they appear in.
        __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<Telerik.Blazor.Components.ToolBarTemplateItem>(5);
            __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddMarkupContent(7, "<div class=\"toolbar-title\"><img src=\"images/administration/sharepoint.png\"></div>");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(8, "\r\n\r\n    ");
            __builder2.OpenComponent<Telerik.Blazor.Components.ToolBarButton>(9);
            // The save button is enabled only while the base pane's IsSaveEnabled is true at
            // render time.
            __builder2.AddComponentParameter(10, "Enabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(base.IsSaveEnabled));
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after the awaited handler finishes.
            __builder2.AddComponentParameter(11, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(base.OnSaveChanges))));
            __builder2.AddComponentParameter(12, "Title", (object)"Save Changes");
            __builder2.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddMarkupContent(14, "<i class=\"fa far fa-floppy-disk\"></i>");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(15, "\r\n    ");
            __builder2.OpenComponent<Telerik.Blazor.Components.ToolBarButton>(16);
            __builder2.AddComponentParameter(17, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(base.OnTest))));
            __builder2.AddComponentParameter(18, "Title", (object)"Test Connection");
            __builder2.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddMarkupContent(20, "<i class=\"fa far fa-check\"></i> Test Connection");
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(21, "\r\n\r\n    ");
            __builder2.OpenComponent<Telerik.Blazor.Components.ToolBarSeparator>(22);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(23, "\r\n    ");
            __builder2.OpenComponent<Telerik.Blazor.Components.ToolBarButton>(24);
            // The help button passes a fixed documentation address to OnLaunchHelp; the lambda
            // awaits it, so the click callback completes only after that task does.
            __builder2.AddComponentParameter(25, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(async () => {
                await OnLaunchHelp("https://docs.vendor.example/soltaro/docs/report-providers-overview");
            }))));
            __builder2.AddAttribute(26, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.AddMarkupContent(27, "<i class=\"fa far fa-question\"></i>");
            }
            ));
            __builder2.CloseComponent();
        }
        )
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(28, "\r\n");
        __builder.OpenElement(29, "div");
        __builder.AddAttribute(30, "class", "administration-scrollable-body");
        __builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList>(31);
        __builder.AddComponentParameter(32, "Width", (object)"800px");
        __builder.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category>(34);
            __builder2.AddComponentParameter(35, "Title", (object)"Report Provider Settings");
            __builder2.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(37);
                __builder3.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.CheckboxWithLabel>(39);
                    __builder4.AddComponentParameter(40, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_providerSettings.Enabled));
                    // Two-way binding: ValueChanged writes the new checkbox state straight into
                    // _providerSettings.Enabled, so the change is held only in the shared settings
                    // object and nothing here persists it.
                    __builder4.AddComponentParameter(41, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => _providerSettings.Enabled = __value, _providerSettings.Enabled)));
                    __builder4.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddContent(43, "Enable report provider");
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(44, "\r\n            ");
                __builder3.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(45);
                __builder3.AddComponentParameter(46, "Title", (object)"Report Provider Name");
                __builder3.AddAttribute(47, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenComponent<Telerik.Blazor.Components.TelerikTextBox>(48);
                    __builder4.AddComponentParameter(49, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_providerSettings.RootDisplayName));
                    // Same write-through binding as the checkbox, here for RootDisplayName.
                    __builder4.AddComponentParameter(50, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => _providerSettings.RootDisplayName = __value, _providerSettings.RootDisplayName)));
                    // ValueExpression tells the text box which field it is bound to, which Blazor
                    // input components use to identify the field for validation; it must name the
                    // same member as Value and ValueChanged.
                    __builder4.AddComponentParameter(51, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<string>>>((System.Linq.Expressions.Expression<System.Func<string>>)(() => _providerSettings.RootDisplayName)));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(52, "\r\n            ");
                __builder3.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row>(53);
                __builder3.AddAttribute(54, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenComponent<Telerik.Blazor.Components.TelerikButton>(55);
                    // Opens the Microsoft 365 settings page through EditAzureSettings instead of
                    // editing app-registration values here.
                    __builder4.AddComponentParameter(56, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(EditAzureSettings))));
                    __builder4.AddComponentParameter(57, "FillMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("link"));
                    __builder4.AddAttribute(58, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddContent(59, "Edit Azure App Registration...");
                    }
                    ));
                    __builder4.CloseComponent();
                    // Read at render time; TokenUpdateHandler changes it and calls
                    // StateHasChanged, so the icon appears or disappears without reloading the
                    // pane.
                    if (OauthWarningVisible)
                    {
                        __builder4.AddMarkupContent(60, "<div title=\"Authentication Required\" style=\"padding-left: 5px;color: #C24036;\"><i class=\"fa far fa-warning\"></i></div>");
                    }
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    #region Properties

    /// <summary>
    /// Selects which provider instance's settings are loaded; it is read only in
    /// OnInitializedAsync, so a later change to this parameter does not reload them.
    /// </summary>
    [Parameter]
    public string InstanceId { get; set; }

    /// <summary>
    /// Used to check for a "graph" token and to subscribe to OnTokenUpdated.
    /// </summary>
    [Inject]
    private IOffice365OAuthRepositoryService AuthRepositoryService { get; set; }

    /// <summary>
    /// True while no "graph" token is stored; drives the warning icon beside the app-registration
    /// link.
    /// </summary>
    public bool OauthWarningVisible { get; set; }

    #endregion

    #region Lifecycle

    protected async override Task OnInitializedAsync()
    {
        // Loaded and assigned before the first await, so both settings fields are set when the
        // first render runs even if a later await has not finished.
        _providerSettings = _sourceReportRepositoryService.GetSourceReportProviderSettings<SharePointReportProviderSettings>(InstanceId);
        // Both fields point at one object, so edits made through the bindings above are seen
        // through _baseProviderSettings too.
        _baseProviderSettings = _providerSettings;

        // Initial warning state: shown when TokenExists reports no token under the "graph" key.
        OauthWarningVisible = !AuthRepositoryService.TokenExists("graph");
        // Subscribing here keeps the warning current for the life of the pane.
        AuthRepositoryService.OnTokenUpdated += TokenUpdateHandler;

        // Base initialization runs last, after _baseProviderSettings has been set.
        await base.OnInitializedAsync();
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Asks the cascaded admin navigation to switch to the "microsoft365" page; the
    /// null-conditional call does nothing when no navigation callback is supplied. It returns a
    /// completed task to fit the Func&lt;Task&gt; the button's OnClick expects.
    /// </summary>
    public Task EditAzureSettings()
    {
        CascadingNavigateAdmin?.Invoke("microsoft365");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Declared async void because the event delegate returns void. The event may be raised outside
    /// the renderer's context, so StateHasChanged is dispatched through InvokeAsync, which runs it
    /// on the component's dispatcher.
    /// </summary>
    private async void TokenUpdateHandler()
    {
        OauthWarningVisible = !AuthRepositoryService.TokenExists("graph");
        await InvokeAsync(StateHasChanged);
    }


    #endregion
}
