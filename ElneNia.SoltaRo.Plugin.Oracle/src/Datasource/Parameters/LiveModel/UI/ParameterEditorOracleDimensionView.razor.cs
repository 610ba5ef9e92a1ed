/*
 * A hand-built Blazor editor lets the user pick an Oracle application, cube and dimension from a
 * lazily loaded dropdown tree, then tick members of that dimension in a searchable tree. On
 * initialization PopulateData loads the applications on a background task. When an existing
 * OracleValueModel is being edited, it restores the three names and rebuilds the member tree with
 * the saved members ticked. Picking a dimension stores the same three names and rebuilds the
 * member tree. GetParameterValueModel turns the ticked members into a new OracleValueModel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Oracle.Plugin;
using ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.Shared.Services.Notifications;
using ElneNia.Utils.Static.LinqExtensions;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.Plugin.Oracle.Datasource.Parameters.LiveModel.UI;

public class ParameterEditorOracleDimensionView : ParameterEditorBase
{
    public static string Name = "Oracle Smart View Dimension";

    public List<SelectionViewModel> DimensionTreeItems { get; set; }
    public string InitialDimensionTreeValue { get; set; }
    public List<string> InitialDimensionTreeSelection { get; set; } = new List<string>();
    public List<SelectionViewModel> MemberTreeSource { get; set; }
    public bool LoadingVisible { get; set; } = false;

    public bool ShowControlObjects { get; set; }

    /// <summary>
    /// These three are always set together, by DimensionTreeSelectionChange or PopulateData;
    /// LoadTree and GetParameterValueModel read them.
    /// </summary>
    private string _selectedApplication;
    private string _selectedCube;
    private string _selectedDimension;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikLoaderContainer>(0);
        builder.AddComponentParameter(1, "Visible", LoadingVisible);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n\r\n");
        builder.AddMarkupContent(3, "<div class=\"parameter-value-label\">Dimension</div>\r\n\r\n");
        builder.OpenComponent<TreeDropDown>(4);
        builder.AddComponentParameter(5, "Items", DimensionTreeItems);
        builder.AddComponentParameter(6, "IsSearchable", false);
        // Value joins the names with dots and SelectedPaths with slashes, for example
        // "App.Cube.Dim" and "App/Cube/Dim".
        builder.AddComponentParameter(7, "Value", InitialDimensionTreeValue);
        builder.AddComponentParameter(8, "OnSelectionChange", EventCallback.Factory.Create<List<SelectionViewModel>>(this, DimensionTreeSelectionChange));
        // Children are loaded only when a node is expanded; see DimensionTreeLoadVirtual.
        builder.AddComponentParameter(9, "OnLoadVirtualItems", new Action<SelectionViewModel>(DimensionTreeLoadVirtual));
        builder.AddComponentParameter(10, "SelectedPaths", InitialDimensionTreeSelection);
        builder.AddComponentParameter(11, "SelectionMode", TreeSelectionModeEnum.Single);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\r\n\r\n");
        builder.AddMarkupContent(13, "<div class=\"parameter-value-label\">Items</div>\r\n");
        builder.OpenComponent<SearchableTree>(14);
        builder.AddComponentParameter(15, "Items", MemberTreeSource);
        builder.AddComponentParameter(16, "SelectionMode", TreeSelectionModeEnum.Multiple);
        builder.AddComponentParameter(17, "IsIndeterminate", false);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            LoadingVisible = true;
            // Task.Run unwraps the async PopulateData, so this await waits for the whole load,
            // including LoadTree.
            await Task.Run(PopulateData);

            await base.OnInitializedAsync();
        }
        catch (Exception ex)
        {
            NotificationService.ShowError(ex);
        }
        finally
        {
            // The loader is hidden and a render requested even when loading failed; the render has
            // its own catch so its failure is reported instead of thrown.
            LoadingVisible = false;

            try
            {
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception e)
            {
                NotificationService.ShowError(e);
            }
        }
    }

    public void DimensionTreeSelectionChange(List<SelectionViewModel> selectedItems)
    {
        try
        {
            // The tree is in single-selection mode, so only the first item matters; an empty
            // selection leaves the current state unchanged.
            var first = selectedItems.FirstOrDefault();
            if (first == null) return;

            // The selected node is taken to be a dimension two levels below an application,
            // matching the nodes that DimensionTreeLoadVirtual builds, so Parent.Parent is the
            // application and Parent is the cube.
            _selectedApplication = first.Parent.Parent.Id;
            _selectedCube = first.Parent.Id;
            _selectedDimension = first.Id;
            InitialDimensionTreeValue = $"{_selectedApplication}.{_selectedCube}.{_selectedDimension}";
            InitialDimensionTreeSelection = new List<string> { $"{_selectedApplication}/{_selectedCube}/{_selectedDimension}" };

            // No model is passed, so the rebuilt member tree starts with nothing ticked.
            LoadTree();

        } catch (Exception ex)
        {
            NotificationService.ShowError(ex);
        }
    }

    public void DimensionTreeLoadVirtual(SelectionViewModel item)
    {
        var plugin = pluginServiceProviderHost.GetPluginServiceProvider<OracleServiceProvider>();
        // Root nodes carry their Application as Tag (see PopulateData) and get cubes as children;
        // level-1 cube nodes get dimensions.
        if(item.Tag is global::ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetApplications.Application app)
        {
            item.Children = plugin.GetOracleMetadataService(app.Name).GetCubes().ToList().Select(x => new SelectionViewModel(x, x, item, false, true, x, null)).ToList();
        }
        else
        {
            if (item.Level == 1)
            {
                // For a cube node the parent's Id is the application name.
                var parentAppName = item.Parent.Id;
                var cubeName = item.Id;

                //
                //  Get and add dimensions
                //
                var dims = plugin.GetOracleMetadataService(parentAppName).GetDimensions(cubeName).ToList();
                item.Children = dims.Select(x => new SelectionViewModel(x, x, item, true, false, x, null)).ToList();
            }
        }
    }

    /// <summary>
    /// Builds the members tree
    /// </summary>
    private void LoadTree(OracleValueModel model = null)
    {
        // The tree is reset first, so a missing dimension name or an unknown dimension leaves an
        // empty member tree.
        MemberTreeSource = new();
        if (string.IsNullOrEmpty(_selectedDimension)) return;

        //
        //  We need to find the corrispoding dimension object.
        //
        var dim = pluginServiceProviderHost.GetPluginServiceProvider<OracleServiceProvider>()
                    .GetOracleMetadataService(_selectedApplication)
                    .Dimensions
                    .FirstOrDefault(x => x.Name == _selectedDimension);
        // The dimension is matched by name only, among the application's dimensions, without
        // regard to the cube.
        if (dim == null)
        {
            return;
        }

        // When a model is given, every node at any depth whose Id is in model.MemberNames is
        // ticked after the tree is built.
        MemberTreeSource = BuildTreeRecurse(dim.Members, null);

        //
        //  Set selection
        //
        if (model!=null) MemberTreeSource.Flatten(x=>x.Children).Where(x=>model.MemberNames.Contains(x.Id)).ToList().ForEach(x=>x.IsSelected=true);
    }

    /// <summary>
    /// Builds the tree
    /// </summary>
    /// <param name="members"></param>
    /// <param name="parent"></param>
    /// <returns></returns>
    private List<SelectionViewModel> BuildTreeRecurse(List<OracleMember> members, SelectionViewModel parent = null)
    {
        var result = new List<SelectionViewModel>();
        foreach (var item in members)
        {
            // Id and display text are both the member name, so selection restore and
            // GetParameterValueModel work on member names.
            var node = new SelectionViewModel(item.Name, item.Name, parent, true, false, null, null);
            // Recursion follows the member hierarchy; a member with an empty Members list becomes
            // a leaf.
            node.Children = BuildTreeRecurse(item.Members, node);
            result.Add(node);
        }
        return result;
    }

    public override IParameterValueModel GetParameterValueModel()
    {
        if (string.IsNullOrEmpty(_selectedDimension)) throw new Exception("Missing required Subset");

        // Flatten over Children collects ticked nodes at every depth, not just the roots.
        var selectedMembers = MemberTreeSource.Flatten(x=>x.Children).Where(x=>x.IsSelected).Select(x=>x.Id).ToList();

        return new OracleValueModel(_selectedApplication, _selectedCube, _selectedDimension, selectedMembers);
    }

    private async Task PopulateData()
    {
        try
        {
            var apps = await pluginServiceProviderHost.GetPluginServiceProvider<OracleServiceProvider>().GetOracleAPI().GetApplications();
            // Each Application object is kept as the node Tag so DimensionTreeLoadVirtual can
            // recognise root nodes.
            DimensionTreeItems = apps.Items.Select(x => new global::ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.SelectionViewModel(x.Name, x.Name, null, false, true, x, null)).ToList();

            //
            //  If we have an initialized parameter value. This would
            //  normally be the case if we are editing.
            //
            if(ParameterValue is OracleValueModel oracleValueModel)
            {
                _selectedApplication = oracleValueModel.Application;
                _selectedCube = oracleValueModel.Cube;
                _selectedDimension = oracleValueModel.Dimension;
                InitialDimensionTreeValue = $"{_selectedApplication}.{_selectedCube}.{_selectedDimension}";
                InitialDimensionTreeSelection = new List<string> { $"{_selectedApplication}/{_selectedCube}/{_selectedDimension}" };

                LoadTree(oracleValueModel);
            }
        }
        catch (Exception ex)
        {
            // This runs off the renderer, so the error is wrapped and shown through InvokeAsync;
            // it is not rethrown, so OnInitializedAsync carries on normally.
            await InvokeAsync(() => NotificationService.ShowError(new Exception("Error loading parameter value", ex)));
        }
    }
}
