/*
 * Renders a Teams distributor administration pane. It builds a toolbar with save, test-connection
 * and help buttons, and a property list of settings rows, all assembled by hand through
 * RenderTreeBuilder. On initialization it loads the Teams settings from the distributor service
 * and hands the same object to the base pane, so row callbacks edit the object the base pane also
 * holds. Whether a "graph" OAuth token exists drives a warning icon and decides whether the
 * signed-in user is fetched through the Graph users client. A token-update event refreshes the
 * warning, and each connection test reloads the displayed user.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.UI;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
using ElneNia.SoltaRo.Web.Common.UI.Controls;
using ElneNia.Utils.Static;
using Telerik.Blazor.Components;
using Application = Microsoft.Graph.Models.Application;
using PropertyList = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.PropertyList;
using PropertyCategory = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Category;
using PropertyRow = ElneNia.SoltaRo.Web.Common.UI.Controls.PropertyList.Row;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams.UI;

public class TeamsSettingsView : BaseDistributorAdministrationPane
{
    [Inject]
    private IOffice365OAuthRepositoryService _authRepositoryService { get; set; }
    
    [Inject]
    private IOffice365ServiceFactory _office365ServiceFactory { get; set; }

    /// <summary>
    /// Assigned before the first await in OnInitializedAsync, so it is already set if Blazor
    /// renders while the user lookup is pending. The row builders dereference it with no null
    /// check.
    /// </summary>
    protected TeamsDistributorSettings _distributorSettings;

    [Parameter]
    public string DistributorId { get; set; }
    
    /// <summary>
    /// Display text set only by LoadActiveUser: "Not Authenticated", "Error loading active user",
    /// or "DisplayName (Mail)".
    /// </summary>
    public string ActiveUser {get;set;}
    public List<TeamsTypeItem> TeamsTypes { get; set; }
    public TelerikComboBox<string, string> _teamsComboBox;
    public List<string> AvailableTeams { get; set; } = new List<string>();
    
    /// <summary>
    /// True when no "graph" token exists. It is recomputed at init and on every token update.
    /// </summary>
    public bool OauthWarningVisible { get; set; }

    /// <summary>
    /// Each RenderFragment lambda has its own sequence-number space, which is why nested builders
    /// restart at 0. The loader container is visible while the inherited LoadingVisible flag is
    /// set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikLoaderContainer>(0);
        builder.AddComponentParameter(1, "Visible", LoadingVisible);
        builder.CloseComponent();

        builder.OpenComponent<TelerikToolBar>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildToolBar);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "administration-scrollable-body");
        builder.OpenComponent<PropertyList>(6);
        builder.AddComponentParameter(7, "Width", "800px");
        // The list holds one category whose rows come from BuildSettingsRows, so the rows
        // re-render with this component.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(listBuilder =>
        {
            listBuilder.OpenComponent<PropertyCategory>(0);
            listBuilder.AddComponentParameter(1, "Title", "Distributor Settings");
            listBuilder.AddAttribute(2, "ChildContent", (RenderFragment)BuildSettingsRows);
            listBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Save is enabled by the inherited IsSaveEnabled, and Test Connection goes through the
    /// inherited OnTest. The help button passes a fixed documentation address to OnLaunchHelp.
    /// </summary>
    private void BuildToolBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolBarTemplateItem>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(0, "<div class=\"toolbar-title\"><img src=\"images/administration/teams.png\"></div>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(2);
        builder.AddComponentParameter(3, "Enabled", IsSaveEnabled);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveChanges));
        builder.AddComponentParameter(5, "Title", "Save Changes");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(0, "<i class=\"fa far fa-floppy-disk\"></i>")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(7);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await OnTest()));
        builder.AddComponentParameter(9, "Title", "Test Connection");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(0, "<i class=\"fa far fa-check\"></i> Test Connection")));
        builder.CloseComponent();

        builder.OpenComponent<ToolBarSeparator>(11);
        builder.CloseComponent();

        builder.OpenComponent<ToolBarButton>(12);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await OnLaunchHelp("https://docs.vendor.example/soltaro/docs/microsoft-teams")));
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(itemBuilder =>
            itemBuilder.AddMarkupContent(0, "<i class=\"fa far fa-question\"></i>")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds four rows in order: the enable checkbox, the Azure registration link with an optional
    /// warning, the authenticated user with a reload command, and the test channel text box.
    /// </summary>
    private void BuildSettingsRows(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyRow>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<CheckboxWithLabel>(0);
            rowBuilder.AddComponentParameter(1, "Value", _distributorSettings.Enabled);
            // Writes straight into the shared settings object. Nothing here copies or validates
            // the value before a save.
            rowBuilder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, value =>
            {
                _distributorSettings.Enabled = value;
            }));
            rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(labelBuilder =>
                labelBuilder.AddContent(0, "Enable datasource connection")));
            rowBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyRow>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<TelerikButton>(0);
            rowBuilder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EditAzureSettings));
            rowBuilder.AddComponentParameter(2, "FillMode", "link");
            rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(buttonBuilder =>
                buttonBuilder.AddContent(0, "Edit Azure App Registration...")));
            rowBuilder.CloseComponent();
            // Evaluated on every render, so the icon appears or disappears once the token handler
            // calls StateHasChanged.
            if (OauthWarningVisible)
            {
                rowBuilder.AddMarkupContent(4, "<div title=\"Authentication Required\" style=\"padding-left: 5px;color: #C24036;\"><i class=\"fa far fa-warning\"></i></div>");
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyRow>(4);
        builder.AddComponentParameter(5, "Title", "Authenticated User");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(rowBuilder =>
            rowBuilder.AddContent(0, ActiveUser)));
        builder.AddAttribute(7, "CommandContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<TelerikButton>(0);
            // EventCallback re-renders this component after the returned task completes, so the
            // refreshed ActiveUser text appears without an explicit StateHasChanged.
            rowBuilder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadActiveUser));
            rowBuilder.AddComponentParameter(2, "Title", "Reload Authenticated User");
            rowBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(buttonBuilder =>
                buttonBuilder.AddMarkupContent(0, "<i class=\"fa far fa-sync\"></i>")));
            rowBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyRow>(8);
        builder.AddComponentParameter(9, "Title", "Test Channel");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(rowBuilder =>
        {
            rowBuilder.OpenComponent<TelerikTextBox>(0);
            rowBuilder.AddComponentParameter(1, "Value", _distributorSettings.TestTeamChannel);
            rowBuilder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                _distributorSettings.TestTeamChannel = value;
            }));
            // Completes the Value/ValueChanged/ValueExpression binding triple, which lets the text
            // box identify the bound field.
            rowBuilder.AddComponentParameter(3, "ValueExpression", (Expression<Func<string>>)(() => _distributorSettings.TestTeamChannel));
            rowBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Creates one item per enum value except None. An enum with None plus three values yields
        // three items.
        TeamsTypes = Enum.GetValues<TeamsTypeEnum>().Where(x => x != TeamsTypeEnum.None).Select(x => new TeamsTypeItem()
        {
            TeamsTypeEnum = x
        }).ToList();
        
        _distributorSettings = DistributorService.GetDistributorSettings<TeamsDistributorSettings>();
        // Stores the same reference, not a copy, so the base pane sees every edit the rows make.
        _baseDistributorSettings = _distributorSettings;
        
        OauthWarningVisible = !_authRepositoryService.TokenExists("graph");

        await LoadActiveUser();

        // The event may fire outside the renderer's synchronization context. InvokeAsync marshals
        // StateHasChanged back onto it.
        _authRepositoryService.OnTokenUpdated += async () =>
        {
            OauthWarningVisible = !_authRepositoryService.TokenExists("graph");
            await InvokeAsync(StateHasChanged);
        };
        
        // The base initialization runs last, after the settings and the user text are in place.
        await base.OnInitializedAsync();
    }

    /// <summary>
    /// Runs the base test first, then refreshes the user row so it reflects the token state after
    /// the test.
    /// </summary>
    protected override async Task PerformTest()
    {
        await base.PerformTest();

        await LoadActiveUser();
    }
    
    
    /// <summary>
    /// The token check avoids a Graph call when no token is stored. Any exception from creating the
    /// client or fetching the user becomes an error message instead of propagating. A null user
    /// also lands in the catch through the property access. The method never re-renders on its own,
    /// and relies on its caller or EventCallback to do so.
    /// </summary>
    public async Task LoadActiveUser()
    {
        try
        {
            if (_authRepositoryService.TokenExists("graph") == false)
            {
                ActiveUser = "Not Authenticated";
                return;
            }
            var usersClient = new GraphUsersClient(_office365ServiceFactory);
            var user = await usersClient.GetActiveUserAsync();
            ActiveUser = $"{user.DisplayName} ({user.Mail})";
        }
        catch (Exception)
        {
            ActiveUser = "Error loading active user";
        }
    }
    
    /// <summary>
    /// Does nothing when no cascading navigator is supplied. It returns a completed task so it fits
    /// the EventCallback signature.
    /// </summary>
    public Task EditAzureSettings()
    {
        CascadingNavigateAdmin?.Invoke("microsoft365");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wraps an enum value for binding. Both string properties are recomputed on every read from
    /// the stored enum.
    /// </summary>
    public class TeamsTypeItem
    {
        public string TeamsTypeValue => TeamsTypeEnum.ToString();

        public string TeamsTypeDisplayName => EnumUtils.GetDisplayName(TeamsTypeEnum);

        public TeamsTypeEnum TeamsTypeEnum { get; set; }
    }
}
