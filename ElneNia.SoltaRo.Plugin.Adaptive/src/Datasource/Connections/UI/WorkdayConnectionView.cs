/*
 * Blazor admin pane, built by hand in a render tree, for editing one stored planning-datasource
 * connection. On initialization it loads the connection by ConnectionId, shares that instance with
 * the base pane, and asks the plugin service provider when metadata for the connection's friendly
 * name was last updated. Every input writes straight into that same connection object through its
 * ValueChanged callback. The toolbar routes save, test and help to base-pane handlers. The
 * metadata refresh first requires that no edits are pending, then reloads metadata and rewrites
 * the status text shown in the settings list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.SoltaRo.Web.Common.UI.License;
using Telerik.Blazor.Components;
using PropertyListControls = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList;


namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections.UI;

/// <summary>
/// User control for allowing administrators to edit a Workday Adaptive Planning datasource connection
/// </summary>
public class WorkdayConnectionView : BaseDatasourceAdministrationPane
{
    #region Properties

    /// <summary>
    /// The id of the connection being passed into the view
    /// </summary>
    [Parameter] public string ConnectionId { get; set; }

    /// <summary>
    /// Connection loaded in OnInitializedAsync; every binding and FreshnessHours dereference it, so
    /// they need initialization to have run.
    /// </summary>
    protected AdaptiveStoredConnection _datasource;

    [Inject]
    private IServerLicenseProvider ServerLicenseProvider { get; set; }

    [Inject]
    private IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost { get; set; }

    /// <summary>
    /// Display text for the metadata cache row, set either from the stored update date or from a
    /// completed refresh.
    /// </summary>
    public string AdaptiveAsOfDate { get; set; }

    /// <summary>
    /// When Metadata should be expired, based off of when it was created plus this value
    /// </summary>
    public int FreshnessHours
    {
        // The 24 is passed to GetMetadataProperty as the fallback for this key; the setter writes
        // into the connection's metadata, so the change is persisted only when the connection is
        // saved.
        get { return _datasource.GetMetadataProperty(AdaptiveStoredConnection.MetadataFreshnessHours, 24); }
        set { _datasource.SetMetadataProperty(AdaptiveStoredConnection.MetadataFreshnessHours, value); }
    }

    #endregion

    #region Base Page Methods

    protected override Task OnInitializedAsync()
    {
        //Get the datasource object from the data repository...
        _datasource = DatasourceRepositoryService.GetConnectionById<AdaptiveStoredConnection>(ConnectionId);
        // Stores the same instance in the base pane's field, so edits made through this view's
        // bindings land on the object the base holds.
        _baseDatasourceConnection = _datasource;

        // The date is looked up by the friendly name as it stands at load time, so it reflects the
        // saved name rather than any unsaved rename.
        DateTime? updateDate = pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>().GetAdaptiveMetadataDate(_datasource.FriendlyName);

        // A null date gives "Metadata Unavailable"; otherwise only the date part is shown in the
        // server's short date format.
        if (updateDate is not null)
        {
            AdaptiveAsOfDate = "Metadata Updated: " + updateDate.Value.ToShortDateString();
        }
        else
        {
            AdaptiveAsOfDate = "Metadata Unavailable";
        }

        return base.OnInitializedAsync();
    }

    #endregion

    #region Layout

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Render-tree sequence numbers stay fixed per source location so the diff can match frames
        // between renders; the gaps in the numbering are harmless.
        builder.OpenComponent<TelerikLoaderContainer>(0);
        builder.AddAttribute(1, "Visible", LoadingVisible);
        builder.CloseComponent();

        builder.OpenComponent<TelerikToolBar>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildToolbar);
        builder.CloseComponent();

        // The property list holds two categories in a fixed order: datasource settings first, then
        // distribution credentials.
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "administration-scrollable-body");
        builder.OpenComponent<PropertyListControls.PropertyList>(37);
        builder.AddAttribute(38, "Width", "800px");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(listBuilder =>
        {
            BuildDatasourceSettings(listBuilder);
            BuildDistributionCredentials(listBuilder);
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolBarTemplateItem>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(7, "<div class=\"toolbar-title\"><img src=\"images/administration/workday.png\"></div>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(9);
        // Save is enabled only while the base IsSaveEnabled reports it.
        builder.AddAttribute(10, "Enabled", IsSaveEnabled);
        builder.AddAttribute(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveChanges));
        builder.AddAttribute(12, "Title", "Save Changes");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(14, "<i class=\"fa far fa-floppy-disk\"></i>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(16);
        // The lambda forwards the base Logger and HarLoggingFactory to the base OnTest, which runs
        // against the connection as currently edited.
        builder.AddAttribute(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await OnTest(Logger, HarLoggingFactory)));
        builder.AddAttribute(18, "Title", "Test Connection");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(20, "<i class=\"fa far fa-check\"></i> Test Connection")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(22);
        builder.AddAttribute(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnShowAdvanced));
        builder.AddAttribute(24, "Title", "Advanced Options");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(26, "<i class=\"fa far fa-sliders\"></i> Advanced Settings")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarSeparator>(28);
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(30);
        // Opens the help page for this datasource type through the base OnLaunchHelp.
        builder.AddAttribute(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await OnLaunchHelp("https://docs.elnenia.example/soltaro/docs/datasources-workday-adaptive-planning")));
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(33, "<i class=\"fa far fa-question\"></i>")));
        builder.CloseComponent();
    }

    private void BuildDatasourceSettings(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyListControls.Category>(40);
        builder.AddAttribute(41, "Title", "Datasource Settings");
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(category =>
        {
            category.OpenComponent<PropertyListControls.Row>(43);
            category.AddAttribute(44, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<CheckboxWithLabel>(45);
                row.AddAttribute(46, "Value", _datasource.Enabled);
                // Checkbox edits set Enabled on the loaded connection right away; nothing is
                // stored until Save.
                row.AddAttribute(47, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _datasource.Enabled = value));
                row.AddAttribute(48, "ChildContent", (RenderFragment)(label => label.AddContent(49, "Enable datasource connection")));
                row.CloseComponent();
            }));
            category.CloseComponent();

            category.OpenComponent<PropertyListControls.Row>(51);
            category.AddAttribute(52, "Title", "Datasource Name");
            category.AddAttribute(53, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TelerikTextBox>(54);
                row.AddAttribute(55, "Value", _datasource.FriendlyName);
                row.AddAttribute(56, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _datasource.FriendlyName = value));
                // ValueExpression names the bound property, the expression that @bind would
                // otherwise generate for an input bound by hand.
                row.AddAttribute(57, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => _datasource.FriendlyName));
                row.CloseComponent();
            }));
            category.CloseComponent();

            category.OpenComponent<PropertyListControls.Row>(59);
            category.AddAttribute(60, "Title", "Metadata Cache");
            category.AddAttribute(61, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(62, "span");
                row.AddAttribute(63, "class", "adaptive-updated-text");
                row.AddContent(64, AdaptiveAsOfDate);
                row.CloseElement();
            }));
            // CommandContent belongs to the still-open "Metadata Cache" row, putting the refresh
            // button beside the status text.
            category.AddAttribute(65, "CommandContent", (RenderFragment)(command =>
            {
                command.OpenComponent<TelerikButton>(66);
                command.AddAttribute(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefreshAdaptiveMetadata));
                command.AddAttribute(68, "Title", "Refresh Metadata");
                command.AddAttribute(69, "ChildContent", (RenderFragment)(content =>
                    content.AddMarkupContent(70, "<i class=\"fa far fa-sync\"></i>")));
                command.CloseComponent();
            }));
            category.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildDistributionCredentials(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyListControls.Category>(72);
        builder.AddAttribute(73, "Title", "Distribution Credentials");
        builder.AddAttribute(74, "ChildContent", (RenderFragment)(category =>
        {
            category.OpenComponent<PropertyListControls.Row>(75);
            category.AddAttribute(76, "Title", "Username");
            category.AddAttribute(77, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TelerikTextBox>(78);
                row.AddAttribute(79, "Value", _datasource.Username);
                row.AddAttribute(80, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _datasource.Username = value));
                row.AddAttribute(81, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => _datasource.Username));
                row.CloseComponent();
            }));
            category.CloseComponent();

            category.OpenComponent<PropertyListControls.Row>(83);
            category.AddAttribute(84, "Title", "Password");
            category.AddAttribute(85, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MaskedTextField>(86);
                row.AddAttribute(87, "AllowUnmasking", false);
                // The masked field has no unmasking, and each change overwrites the connection's
                // Password directly.
                row.AddAttribute(88, "Value", _datasource.Password);
                row.AddAttribute(89, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _datasource.Password = value));
                row.CloseComponent();
            }));
            category.CloseComponent();

            category.OpenComponent<PropertyListControls.Row>(91);
            category.AddAttribute(92, "Title", "Authentication Token");
            category.AddAttribute(93, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<TelerikTextArea>(94);
                row.AddAttribute(95, "Value", _datasource.AuthToken);
                row.AddAttribute(96, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _datasource.AuthToken = value));
                row.AddAttribute(97, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => _datasource.AuthToken));
                row.CloseComponent();
            }));
            category.CloseComponent();

            // The note only informs; this view itself does not enforce the choice between username
            // and password and a token.
            category.OpenComponent<PropertyListControls.Row>(99);
            category.AddAttribute(100, "ChildContent", (RenderFragment)(row =>
                row.AddMarkupContent(101, "<div class=\"editor-note\">* Please provide either a username and password or an authentication token.</div>")));
            category.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Shows the loader, refuses to run while there are unsaved edits, forces a metadata reload,
    /// then reads the metadata back to refresh the status text. Any failure, including the
    /// unsaved-edits check, falls into the catch, which hides the loader and shows the error.
    /// </summary>
    public async Task OnRefreshAdaptiveMetadata()
    {
        // No explicit StateHasChanged here; as an event-callback handler, the component re-renders
        // once this method first awaits, which shows the loader.
        LoadingVisible = true;

        try
        {
            if (IsDirty())
            {
                // Thrown inside the try so it reaches the shared catch and is shown as an error
                // notification instead of escaping the handler.
                throw new Exception("Please save changes before performing this operation");
            }

            AdaptiveServiceProvider adaptiveService = pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>();

            await adaptiveService.ForceReloadAdaptiveMetadata();

            // The metadata is read back right after the forced reload so the displayed date
            // matches what was just loaded.
            AdaptiveMetadata metadata = await adaptiveService.GetAdaptiveMetadata(null);

            AdaptiveAsOfDate = "Metadata Updated: " + metadata.AsOfDate.ToShortDateString();

            // The loader is hidden and the pane re-rendered before the alert is awaited, so the
            // new date is visible while the alert is open.
            LoadingVisible = false;
            StateHasChanged();

            await NotificationService.ShowAlert("Adaptive Metadata Refresh", "Complete.");
        }
        catch (Exception ex)
        {
            // This mirrors the success path, so a failure never leaves the loader covering the
            // pane.
            LoadingVisible = false;
            StateHasChanged();

            NotificationService.ShowError(ex);
        }
    }

    protected async Task OnShowAdvanced()
    {
        // Opens the advanced view in a sidebar and passes the same connection instance, so edits
        // made there affect what this pane later saves.
        await this.ShowSidebar(typeof(WorkdayConnectionAdvancedView), "Datasource", _datasource);
    }

    #endregion
}
