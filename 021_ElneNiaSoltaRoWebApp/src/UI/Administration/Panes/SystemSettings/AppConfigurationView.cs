using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Web.Common.UI.Administration;
using ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings.Sidebars;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.SystemSettings;

/// <summary>
/// The App Settings pane of the SoltaRo configuration: one row per configured cube, whose cube,
/// company and user-role settings open in their sidebars; a sidebar's Save stores the cube.
/// </summary>
public class AppConfigurationView : BaseAdministrationPane
{
    [Inject] private ISoltaRoDataService _soltaRoDataService { get; set; }

    private List<CubeModel> Cubes { get; set; } = new();

    protected override async Task OnInitializedAsync()
    {
        Cubes = _soltaRoDataService.GetSoltaRoCubes().Values.OrderBy(x => x.Name).ToList();
        await base.OnInitializedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "administration-scrollable-body");
        foreach (var cube in Cubes)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "property-list-row");
            builder.SetKey(cube.Name);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "property-list-row-title");
            builder.AddContent(6, cube.Name);
            builder.CloseElement();
            AddSidebarButton(builder, 7, "Cube Settings", "fa far fa-cube", typeof(CubeSettingsSidebar), cube);
            AddSidebarButton(builder, 8, "Company Settings", "fa far fa-building", typeof(CompanySettingsSidebar), cube);
            AddSidebarButton(builder, 9, "User Roles", "fa far fa-users", typeof(UserRolesSettingsSidebar), cube);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void AddSidebarButton(RenderTreeBuilder builder, int sequence, string title, string icon, System.Type sidebar, CubeModel cube)
    {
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

    protected override string SerializeCurrentSettings() => string.Empty;

    protected override Task PerformSave() => Task.CompletedTask;

    protected override void CheckThrowValid()
    {
    }
}
