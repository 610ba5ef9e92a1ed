/*
 * Blazor editor for a parameter that selects one Anaplan dimension and any of its members. On
 * start it connects through the stored Anaplan connection, loads workspaces as tree roots and, for
 * an existing AnaplanValueModel, restores the dimension path and checked members. The dimension
 * tree expands lazily through DimensionTreeLoadVirtual, which puts the API objects in each node's
 * Tag. DimensionTreeSelectionChange reads them back to fill the _selected fields and reload the
 * member list, and GetParameterValueModel packs those fields with the checked members.
 */
using Microsoft.AspNetCore.Components.Rendering;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.REST;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.LiveModel.UI;

public class ParameterEditorAnaplanView : ParameterEditorBase
{
    public static string Name = "Anaplan Dimension";

    /// <summary>
    /// Set once in OnInitializedAsync and reused by every handler below.
    /// </summary>
    private IAnaplanAPI _api;

    public bool LoadingVisible { get; set; }

    public List<SelectionViewModel> DimensionTreeItems { get; set; } = null!;
    public List<SelectionViewModel> MemberTreeSource { get; set; } = null!;

    public string InitialDimensionTreeValue { get; set; } = null!;

    /// <summary>
    /// Paths take the form "workspace/model/module/dimension", for example "ws1/m1/5/101".
    /// </summary>
    public List<string> InitialDimensionTreeSelection { get; set; } = new List<string>();

    private string? _selectedWorkspace;
    private string? _selectedModel;
    /// <summary>
    /// -1 means nothing chosen yet; GetParameterValueModel treats -1 in _selectedDimension as a
    /// missing selection.
    /// </summary>
    private long _selectedModule = -1;
    private long _selectedDimension = -1;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Any exception while looking up or opening the connection is replaced by a generic
            // message, which the outer catch shows.
            try
            {
                _api = StoredConnectionService.GetConnection<AnaplanStoredConnection>()?.Connect(Logger, HarLoggingFactory);
            }
            catch
            {
                throw new Exception("Unable to connect to Anaplan");
            }

            // GetConnection returning null yields a null _api through the ?. operator.
            if (_api == null)
                throw new Exception("A connection to Anaplan is required.");

            LoadingVisible = true;
            // The API calls run on a worker thread. Errors here are caught inside and reported
            // through InvokeAsync, so they never reach the outer catch.
            await Task.Run(async () =>
            {
                try
                {
                    // Workspace objects go into Tag, where the lazy loader and selection handler
                    // read them back.
                    DimensionTreeItems =
                        _api.GetWorkspaces().Select(x =>
                            new SelectionViewModel(x.ID.ToString(), x.Name, null, false, true, x, null)).ToList();
                    if (ParameterValue is AnaplanValueModel model)
                    {
                        // Looks up the saved dimension's name for display, falling back to its
                        // numeric id (e.g. "101") when the module no longer lists it.
                        var dim = _api.GetModuleDimensions(model.WorkspaceId, model.ModelId, model.ModuleId.ToString())
                            .FirstOrDefault(x => x.ID == model.DimensionId);
                        InitialDimensionTreeValue = dim?.Name ?? model.DimensionId.ToString();
                        InitialDimensionTreeSelection = [$"{model.WorkspaceId}/{model.ModelId}/{model.ModuleId}/{model.DimensionId}"];
                        _selectedWorkspace = model.WorkspaceId;
                        _selectedModel = model.ModelId;
                        _selectedModule = model.ModuleId;
                        _selectedDimension = model.DimensionId;

                        // Member nodes have no parent or Tag and use the reverse flag pair of the
                        // workspace nodes, like dimension nodes.
                        MemberTreeSource =
                            _api.GetDimensionMembers(model.WorkspaceId, model.ModelId, model.ModuleId.ToString(), model.DimensionId.ToString(), 0, 0)
                                .Members.Select(x
                                    => new SelectionViewModel(x.ID.ToString(), x.Name, null, true, false, null, null)).ToList();
                        // Flattening over Children lets saved ids match nested members. Saved ids
                        // with no matching member are skipped silently.
                        var members = MemberTreeSource.Flatten(x => x.Children).ToList();
                        foreach (var id in model.MemberIds)
                        {
                            var item = members.FirstOrDefault(x => x.Id == id.ToString());
                            if (item is null)
                                continue;
                            item.IsSelected = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    await InvokeAsync(() =>
                    {
                        NotificationService.ShowError(new Exception("Error loading parameter value", ex));
                    });
                }
            });
        }
        catch (Exception e)
        {
            NotificationService.ShowError(e);
        }
        finally
        {
            // Runs after the background load finishes or fails, hiding the loader and forcing a
            // re-render from the dispatcher.
            LoadingVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    #region Event Handlers

    /// <summary>
    /// Only the first item counts, matching the single-selection drop-down.
    /// </summary>
    public void DimensionTreeSelectionChange(List<SelectionViewModel> selectedItems)
    {
        try
        {
            var selectedItem = selectedItems.FirstOrDefault();
            if (selectedItem == null) return;

            // Assumes the chosen node is a dimension whose parent chain is module, model,
            // workspace. Any other shape ends in the catch and is shown as an error.
            _selectedWorkspace = (selectedItem.Parent!.Parent!.Parent!.Tag as Services.API.Model.Workspace)!.ID;
            _selectedModel = (selectedItem.Parent!.Parent!.Tag as Services.API.Model.AnaplanModel)!.ID;
            _selectedModule = (selectedItem.Parent!.Tag as Services.API.Model.AnaplanModule)!.ID;
            _selectedDimension = (selectedItem.Tag as Services.API.Model.Dimension)!.ID;
            InitialDimensionTreeValue = selectedItem.DisplayName!;
            InitialDimensionTreeSelection = [$"{_selectedWorkspace}/{_selectedModel}/{_selectedModule}/{_selectedDimension}"];

            // Replacing the member list drops any checks made under the previously chosen
            // dimension.
            MemberTreeSource = _api.GetDimensionMembers(_selectedWorkspace, _selectedModel, _selectedModule.ToString(), _selectedDimension.ToString(), 0, 0).Members.Select(x
                => new SelectionViewModel(x.ID.ToString(), x.Name, null, true, false, null, null)).ToList();
        }
        catch (Exception ex)
        {
            NotificationService.ShowError(ex);
        }
    }

    /// <summary>
    /// The node's Tag type picks which level to load. Parent and grandparent ids supply the
    /// workspace and model ids that the deeper API calls need. Dimension nodes match no branch, so
    /// nothing loads below them.
    /// </summary>
    public void DimensionTreeLoadVirtual(SelectionViewModel item)
    {
        if (item.Tag is Services.API.Model.Workspace ws)
        {
            item.Children = _api.GetModels(item.Id).Select(x =>
                new SelectionViewModel(x.ID.ToString(), x.Name, item, false, true, x, null)).ToList();
            return;
        }

        if (item.Tag is Services.API.Model.AnaplanModel am)
        {
            item.Children = _api.GetModules(item.Parent!.Id, item.Id).Select(x =>
                new SelectionViewModel(x.ID.ToString(), x.Name, item, false, true, x, null)).ToList();
            return;
        }

        if (item.Tag is Services.API.Model.AnaplanModule mo)
        {
            // Dimension nodes take the reverse flag pair of the levels above; they are the ones
            // selection reads as dimensions.
            item.Children = _api.GetModuleDimensions(item.Parent!.Parent!.Id, item.Parent!.Id, item.Id).Select(x =>
                new SelectionViewModel(x.ID.ToString(), x.Name, item, true, false, x, null)).ToList();
        }
    }

    public override IParameterValueModel GetParameterValueModel()
    {
        if (_selectedDimension == -1)
            throw new Exception("Missing required selection");
        // Only checked members at any depth are kept, with their string ids parsed back to long;
        // checked "7" and "9" give [7, 9].
        var selectedIds = MemberTreeSource.Flatten(x => x.Children).Where(x => x.IsSelected).Select(x => long.Parse(x.Id)).ToList();
        return new AnaplanValueModel(_selectedWorkspace!, _selectedModel!, _selectedModule, _selectedDimension, selectedIds);
    }

    #endregion

    /// <summary>
    /// Renders a loader bound to LoadingVisible, a single-select lazy dimension drop-down wired to
    /// both handlers, and a multi-select member tree. The sequence numbers must stay unique and
    /// fixed per position for Blazor's diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Telerik.Blazor.Components.TelerikLoaderContainer>(0);
        __builder.AddComponentParameter(1, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(LoadingVisible));
        __builder.CloseComponent();

        __builder.AddMarkupContent(2, "\r\n");

        __builder.AddMarkupContent(3, "<div class=\"parameter-value-label\">Dimension</div>\r\n\r\n");
        __builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.TreeDropDown>(4);
        __builder.AddComponentParameter(5, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.SelectionViewModel>>(DimensionTreeItems));
        __builder.AddComponentParameter(6, "IsSearchable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
        __builder.AddComponentParameter(7, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(InitialDimensionTreeValue));
        __builder.AddComponentParameter(8, "OnSelectionChange", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Collections.Generic.List<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.SelectionViewModel>>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.List<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.SelectionViewModel>>(this, DimensionTreeSelectionChange)));
        __builder.AddComponentParameter(9, "OnLoadVirtualItems", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Action<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.SelectionViewModel>>(DimensionTreeLoadVirtual));
        __builder.AddComponentParameter(10, "SelectedPaths", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<string>>(InitialDimensionTreeSelection));
        __builder.AddComponentParameter(11, "SelectionMode", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.TreeSelectionModeEnum>(ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.TreeSelectionModeEnum.Single));
        __builder.CloseComponent();

        __builder.AddMarkupContent(12, "\r\n\r\n");

        __builder.AddMarkupContent(13, "<div class=\"parameter-value-label\">Items</div>\r\n");
        __builder.OpenComponent<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.SearchableTree>(14);
        __builder.AddComponentParameter(15, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.SelectionViewModel>>(MemberTreeSource));
        __builder.AddComponentParameter(16, "SelectionMode", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.TreeSelectionModeEnum>(ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview.TreeSelectionModeEnum.Multiple));
        __builder.AddComponentParameter(17, "IsIndeterminate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
        __builder.CloseComponent();
    }
}
