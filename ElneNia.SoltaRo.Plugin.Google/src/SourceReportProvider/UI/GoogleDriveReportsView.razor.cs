/*
 * Renders the administration pane that edits one Google Drive report provider's settings. On
 * initialization the settings for the given InstanceId are loaded, and the same object is assigned
 * to the base class's settings field. The render tree then binds each editor in the property list
 * straight to a property of that object, so edits change it in place. Above the list, a toolbar
 * shows a loader, a Save button gated by IsSaveEnabled, a Test Connection button and a help
 * button, all wired to inherited handlers.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;

namespace ElneNia.SoltaRo.Plugin.Google.SourceReportProvider.UI;

public class GoogleDriveReportsView : BaseReportProviderAdministrationPane
{
    /// <summary>
    /// Passed to OnLaunchHelp by the toolbar's help button.
    /// </summary>
    private const string HelpUrl = "https://docs.example/soltaro/docs/report-providers-google-drive";

    /// <summary>
    /// Typed view of the settings being edited. Every editor in BuildRenderTree reads from and
    /// writes to this object, so it must be set before the first render.
    /// </summary>
    protected GoogleDriveReportProviderSettings _providerSettings;

    /// <summary>
    /// Selects which provider instance's settings are loaded. This class reads it only in
    /// OnInitializedAsync, so a later change of the parameter does not reload the settings here.
    /// </summary>
    [Parameter]
    public string InstanceId { get; set; }

    /// <summary>
    /// Completes synchronously before awaiting anything, so the settings are already assigned when
    /// Blazor renders the pane for the first time.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        _providerSettings = _sourceReportRepositoryService.GetSourceReportProviderSettings<GoogleDriveReportProviderSettings>(InstanceId);

        // Both fields refer to one object, so changes made through the bindings below are also
        // visible through the base class's field.
        _baseProviderSettings = _providerSettings;
        
        // Keeps the base class's own initialization in the lifecycle.
        return base.OnInitializedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The overlay's visibility follows LoadingVisible from the base class on every render.
        builder.OpenComponent<TelerikLoaderContainer>(0);
        builder.AddComponentParameter(1, "Visible", LoadingVisible);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n");

        // The toolbar's content comes from RenderToolBar, which uses sequence numbers 5 to 27; the
        // numbering below therefore resumes at 28.
        builder.OpenComponent<TelerikToolBar>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderToolBar);
        builder.CloseComponent();
        // Sequence numbers must stay fixed per call site so Blazor's diff can match frames between
        // renders; renumbering them forces elements to be rebuilt rather than updated.
        builder.AddMarkupContent(28, "\r\n");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "administration-scrollable-body");
        // All rows sit in a single "Report Provider Settings" category inside a list fixed at
        // 800px wide.
        builder.OpenComponent<PropertyListControls.PropertyList>(31);
        builder.AddComponentParameter(32, "Width", "800px");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(listBuilder =>
        {
            listBuilder.OpenComponent<PropertyListControls.Category>(34);
            listBuilder.AddComponentParameter(35, "Title", "Report Provider Settings");
            listBuilder.AddAttribute(36, "ChildContent", (RenderFragment)(categoryBuilder =>
            {
                categoryBuilder.OpenComponent<PropertyListControls.Row>(37);
                categoryBuilder.AddAttribute(38, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    // Two-way binding: Value supplies the current flag, and ValueChanged writes
                    // the new one back into the settings object.
                    rowBuilder.OpenComponent<CheckboxWithLabel>(39);
                    rowBuilder.AddComponentParameter(40, "Value", _providerSettings.Enabled);
                    // Creating the callback with this as receiver makes the pane re-render after
                    // the write, which refreshes the checkbox and IsSaveEnabled.
                    rowBuilder.AddComponentParameter(41, "ValueChanged", EventCallback.Factory.Create<bool>(this, __value => _providerSettings.Enabled = __value));
                    rowBuilder.AddAttribute(42, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(43, "Enable report provider")));
                    rowBuilder.CloseComponent();
                }));
                categoryBuilder.CloseComponent();
                categoryBuilder.AddMarkupContent(44, "\r\n            ");

                // The provider name is stored in RootDisplayName.
                categoryBuilder.OpenComponent<PropertyListControls.Row>(45);
                categoryBuilder.AddComponentParameter(46, "Title", "Report Provider Name");
                categoryBuilder.AddAttribute(47, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    rowBuilder.OpenComponent<TelerikTextBox>(48);
                    rowBuilder.AddComponentParameter(49, "Value", _providerSettings.RootDisplayName);
                    rowBuilder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _providerSettings.RootDisplayName = __value));
                    // ValueExpression tells the text box which property it is bound to, which
                    // Blazor input components use to find validation state for that field.
                    rowBuilder.AddComponentParameter(51, "ValueExpression", (Expression<Func<string>>)(() => _providerSettings.RootDisplayName));
                    rowBuilder.CloseComponent();
                }));
                categoryBuilder.CloseComponent();
                categoryBuilder.AddMarkupContent(52, "\r\n            ");

                categoryBuilder.OpenComponent<PropertyListControls.Row>(53);
                // The value is stored in UserEmail.
                categoryBuilder.AddComponentParameter(54, "Title", "Impersonate Email");
                categoryBuilder.AddAttribute(55, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    rowBuilder.OpenComponent<TelerikTextBox>(56);
                    rowBuilder.AddComponentParameter(57, "Value", _providerSettings.UserEmail);
                    rowBuilder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _providerSettings.UserEmail = __value));
                    rowBuilder.AddComponentParameter(59, "ValueExpression", (Expression<Func<string>>)(() => _providerSettings.UserEmail));
                    rowBuilder.CloseComponent();
                }));
                categoryBuilder.CloseComponent();
                categoryBuilder.AddMarkupContent(60, "\r\n            ");

                categoryBuilder.OpenComponent<PropertyListControls.Row>(61);
                // The value is bound to DriveId as free text; nothing in this pane checks its
                // format.
                categoryBuilder.AddComponentParameter(62, "Title", "Drive Id");
                categoryBuilder.AddAttribute(63, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    rowBuilder.OpenComponent<TelerikTextBox>(64);
                    rowBuilder.AddComponentParameter(65, "Value", _providerSettings.DriveId);
                    rowBuilder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _providerSettings.DriveId = __value));
                    rowBuilder.AddComponentParameter(67, "ValueExpression", (Expression<Func<string>>)(() => _providerSettings.DriveId));
                    rowBuilder.CloseComponent();
                }));
                categoryBuilder.CloseComponent();
                categoryBuilder.AddMarkupContent(68, "\r\n            ");

                categoryBuilder.OpenComponent<PropertyListControls.Row>(69);
                // The folder is typed as a plain string and stored in BaseFolder.
                categoryBuilder.AddComponentParameter(70, "Title", "Base Folder");
                categoryBuilder.AddAttribute(71, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    rowBuilder.OpenComponent<TelerikTextBox>(72);
                    rowBuilder.AddComponentParameter(73, "Value", _providerSettings.BaseFolder);
                    rowBuilder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _providerSettings.BaseFolder = __value));
                    rowBuilder.AddComponentParameter(75, "ValueExpression", (Expression<Func<string>>)(() => _providerSettings.BaseFolder));
                    rowBuilder.CloseComponent();
                }));
                categoryBuilder.CloseComponent();
                categoryBuilder.AddMarkupContent(76, "\r\n            ");

                categoryBuilder.OpenComponent<PropertyListControls.Row>(77);
                // The value is stored in ApplicationName.
                categoryBuilder.AddComponentParameter(78, "Title", "Application Name");
                categoryBuilder.AddAttribute(79, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    rowBuilder.OpenComponent<TelerikTextBox>(80);
                    rowBuilder.AddComponentParameter(81, "Value", _providerSettings.ApplicationName);
                    rowBuilder.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _providerSettings.ApplicationName = __value));
                    rowBuilder.AddComponentParameter(83, "ValueExpression", (Expression<Func<string>>)(() => _providerSettings.ApplicationName));
                    rowBuilder.CloseComponent();
                }));
                categoryBuilder.CloseComponent();
                categoryBuilder.AddMarkupContent(84, "\r\n            ");

                categoryBuilder.OpenComponent<PropertyListControls.Row>(85);
                // The pasted service-account key is stored in KeyJson as one string.
                categoryBuilder.AddComponentParameter(86, "Title", "Service Account (JSON)");
                categoryBuilder.AddAttribute(87, "ChildContent", (RenderFragment)(rowBuilder =>
                {
                    // A text area rather than a text box, so that multi-line JSON can be pasted;
                    // the tall-textarea class sets its size.
                    rowBuilder.OpenComponent<TelerikTextArea>(88);
                    rowBuilder.AddComponentParameter(89, "Class", "tall-textarea");
                    rowBuilder.AddComponentParameter(90, "Value", _providerSettings.KeyJson);
                    rowBuilder.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _providerSettings.KeyJson = __value));
                    rowBuilder.AddComponentParameter(92, "ValueExpression", (Expression<Func<string>>)(() => _providerSettings.KeyJson));
                    rowBuilder.CloseComponent();
                }));
                categoryBuilder.CloseComponent();
            }));
            listBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the toolbar's content in this order: title image, Save, Test Connection, a separator,
    /// then Help.
    /// </summary>
    private void RenderToolBar(RenderTreeBuilder toolBarBuilder)
    {
        toolBarBuilder.OpenComponent<ToolBarTemplateItem>(5);
        toolBarBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(7, "<div class=\"toolbar-title\"><img src=\"images/administration/googledrive.png\"></div>")));
        toolBarBuilder.CloseComponent();
        toolBarBuilder.AddMarkupContent(8, "\r\n\r\n    ");

        toolBarBuilder.OpenComponent<ToolBarButton>(9);
        // Re-evaluated on every render of the pane, so the button's state follows edits made
        // through the bindings.
        toolBarBuilder.AddComponentParameter(10, "Enabled", IsSaveEnabled);
        // Wrapping the method in Func<Task> discards the mouse event arguments, and the callback
        // awaits the task it returns.
        toolBarBuilder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnSaveChanges)));
        toolBarBuilder.AddComponentParameter(12, "Title", "Save Changes");
        toolBarBuilder.AddAttribute(13, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(14, "<i class=\"fa far fa-floppy-disk\"></i>")));
        toolBarBuilder.CloseComponent();
        toolBarBuilder.AddMarkupContent(15, "\r\n    ");

        // No Enabled parameter is passed, so the component's default applies and the button does
        // not follow IsSaveEnabled.
        toolBarBuilder.OpenComponent<ToolBarButton>(16);
        // OnTest comes from the base class. This pane does not save before testing, so the test
        // runs on whatever the base class holds at that moment.
        toolBarBuilder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OnTest)));
        toolBarBuilder.AddComponentParameter(18, "Title", "Test Connection");
        toolBarBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(20, "<i class=\"fa far fa-check\"></i> Test Connection")));
        toolBarBuilder.CloseComponent();
        toolBarBuilder.AddMarkupContent(21, "\r\n\r\n    ");

        // The separator sets the help button apart from the action buttons.
        toolBarBuilder.OpenComponent<ToolBarSeparator>(22);
        toolBarBuilder.CloseComponent();
        toolBarBuilder.AddMarkupContent(23, "\r\n    ");

        toolBarBuilder.OpenComponent<ToolBarButton>(24);
        // The lambda exists only to pass HelpUrl to the inherited OnLaunchHelp and await it.
        toolBarBuilder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(async () => { await OnLaunchHelp(HelpUrl); })));
        toolBarBuilder.AddAttribute(26, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(27, "<i class=\"fa far fa-question\"></i>")));
        toolBarBuilder.CloseComponent();
    }
}
