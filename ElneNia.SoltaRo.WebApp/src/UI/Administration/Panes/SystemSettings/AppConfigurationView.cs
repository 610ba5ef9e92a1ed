/*
 * Admin pane that lists the configured cubes and lets an administrator add a new journal cube
 * chosen from the server's cubes. LoadCubes fills both lists: the configured cubes sorted by name,
 * and the server cubes that the configuration database does not yet hold. AddCube creates the cube
 * record, fills in its dimensions and default suffixes, stores it, and reloads both lists. Each
 * row's buttons open a sidebar on that row's CubeModel; the sidebar's save callback stores that
 * same object. The pane's own save hooks do nothing, because every change is stored through a
 * sidebar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings;

/// <summary>
/// The App Settings pane of the SoltaRo configuration: one row per configured cube, whose cube,
/// company, dimension and user-role settings open in their sidebars; a sidebar's Save stores the
/// cube. A cube of the Planning Analytics server that is no journal cube yet is added from the top row.
/// </summary>
public class AppConfigurationView : BaseAdministrationPane
{
    [Inject] private ISoltaRoDataService _soltaRoDataService { get; set; }

    [Inject] private IConfigurationDatabaseService _configurationDatabaseService { get; set; }

    /// <summary>
    /// Sorted by name; one row is drawn for each cube.
    /// </summary>
    private List<CubeModel> Cubes { get; set; } = new();

    /// <summary>
    /// Server cube names with every configured name removed, sorted alphabetically. Except also
    /// drops duplicate names.
    /// </summary>
    private List<string> ServerCubes { get; set; } = new();

    /// <summary>
    /// Null when no server cube is left to add; that disables the Add button.
    /// </summary>
    private string NewCubeName { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // Both lists are filled before the base class initializes.
        LoadCubes();
        await base.OnInitializedAsync();
    }

    private void LoadCubes()
    {
        Cubes = _soltaRoDataService.GetSoltaRoCubes().Values.OrderBy(x => x.Name).ToList();
        // Names are compared exactly, so a configured "Sales" does not hide a server cube named
        // "sales".
        ServerCubes = _soltaRoDataService.GetAllOLAPCubeNames().Except(_configurationDatabaseService.GetCubes().Select(x => x.Name)).Order().ToList();
        NewCubeName = ServerCubes.FirstOrDefault();
    }

    /// <summary>
    /// The server cube is stored as a journal cube with its dimensions in cube order, each by line
    /// until its settings say otherwise, and the suffixes its entry numbers take by default.
    /// </summary>
    private async Task AddCube()
    {
        try
        {
            var id = _configurationDatabaseService.Create(DatabaseModelTypeEnum.Cube, NewCubeName);
            // Re-reads the record just created to get its save model; if no record has the new id,
            // First throws and the catch below shows the error.
            var cube = (SaveCubeModel)_configurationDatabaseService.GetCubes().First(x => x.Id == id).ToSaveModel();
            cube.IsEnabled = true;
            cube.Dimensions = _soltaRoDataService.GetOLAPCubeDimensionNames(cube.Name)
                .Select((name, order) => new DimensionModel(name, order, DimensionJournalEntryType.Line).ToSaveModel()).ToList();
            // The two suffixes come from the default suffix definitions of the journal-entry
            // metadata and the IC-eliminations metadata.
            cube.JESuffixes = [new JESuffixModel(new CubeJEMetadata().SuffixDefinition).ToSaveModel(), new JESuffixModel(new CubeICElimsMetadata().SuffixDefinition).ToSaveModel()];
            await _soltaRoDataService.PutSoltaRoCube(new CubeModel(cube));
            // Reloading moves the new cube out of the dropdown and into the rows, and selects the
            // next server cube.
            LoadCubes();
        }
        catch (Exception ex)
        {
            // Any failure along the way is shown to the user rather than thrown.
            NotificationService.ShowError(ex);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "administration-scrollable-body");
        // The top row uses sequence numbers 10 to 21, and the cube rows use 2 to 9 and 22, so no
        // two calls in this method share a sequence number.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "property-list-row");
        builder.AddMarkupContent(12, "<div class=\"property-list-row-title\">New Journal Cube</div>");
        builder.OpenComponent<TelerikDropDownList<string, string>>(13);
        builder.AddComponentParameter(14, "Data", ServerCubes);
        builder.AddComponentParameter(15, "Value", NewCubeName);
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => NewCubeName = value));
        builder.CloseComponent();
        builder.OpenComponent<TelerikButton>(17);
        builder.AddComponentParameter(18, "Title", "Add Journal Cube");
        builder.AddComponentParameter(19, "Enabled", NewCubeName != null);
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCube));
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, "<i class=\"fa far fa-plus\"></i> Add")));
        builder.CloseComponent();
        builder.CloseElement();
        foreach (var cube in Cubes)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "property-list-row");
            // Keying by cube name lets the renderer match rows by cube after the list is reloaded
            // and re-sorted.
            builder.SetKey(cube.Name);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "property-list-row-title");
            builder.AddContent(6, cube.Name);
            builder.CloseElement();
            AddSidebarButton(builder, 7, "Cube Settings", "fa far fa-cube", typeof(CubeSettingsSidebar), cube);
            AddSidebarButton(builder, 8, "Company Settings", "fa far fa-building", typeof(CompanySettingsSidebar), cube);
            AddSidebarButton(builder, 22, "Dimension Settings", "fa far fa-layer-group", typeof(DimensionSettingsSidebar), cube);
            AddSidebarButton(builder, 9, "User Roles", "fa far fa-users", typeof(UserRolesSettingsSidebar), cube);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void AddSidebarButton(RenderTreeBuilder builder, int sequence, string title, string icon, System.Type sidebar, CubeModel cube)
    {
        // Each button gets its own region, so the sequence numbers inside it start at 0 for every
        // call.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowSidebar(title, sidebar,
            new Dictionary<string, object> { { "CubeModel", cube } },
            async _ => await _soltaRoDataService.PutSoltaRoCube(cube))));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, $"<i class=\"{icon}\"></i> {title}")));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The pane keeps no settings of its own to compare or save, so these three hooks do nothing.
    /// </summary>
    protected override string SerializeCurrentSettings() => string.Empty;

    protected override Task PerformSave() => Task.CompletedTask;

    protected override void CheckThrowValid()
    {
    }
}
