/*
 * Edits a parameter that picks a server, dimension and subset from stored TM1 connections, then
 * the subset's elements. Connections are the root nodes of a tree whose children load on demand in
 * DimensionTreeLoadVirtual: dimensions under a connection, subsets under a dimension. Choosing a
 * subset stores the three names in private fields and rebuilds the member list through LoadTree.
 * GetParameterValueModel builds the result from those fields plus the checked members. On start-up
 * an existing value restores the fields, the tree selection path and the checked members.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.Utils.Static.LinqExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel.UI
{
    public partial class ParameterEditorPADimensionView : ParameterEditorBase
    {
        public static string Name = "Planning Analytics Dimension";

        /// <summary>
        /// The current choice. An empty subset name means nothing is chosen, which both LoadTree
        /// and GetParameterValueModel check.
        /// </summary>
        private string _selectedSystemName;
        private string _selectedDimensionName;
        private string _selectedSubsetName;

        public List<SelectionViewModel>? DimensionTreeItems { get; set; }
        public string? InitialDimensionTreeValue { get; set; }
        public List<SelectionViewModel>? MemberTreeSource { get; set; }
        public List<string>? InitialDimensionTreeSelection { get; set; } = new List<string>();
        public bool LoadingVisible { get; set; }


        /// <summary>
        /// Passed to GetDimensionNames, so it decides which dimensions a connection node lists.
        /// </summary>
        public bool ShowControlObjects { get; set; } = false;

        protected override async Task OnInitializedAsync()
        {
            try
            {
                LoadingVisible = true;
                // The loading runs inside Task.Run, so errors are shown through InvokeAsync to get
                // back onto the component's dispatcher.
                await Task.Run(async () =>
                {
                    try
                    {
                        // Each connection node is tagged with its TM1StoredConnection, which is
                        // how DimensionTreeLoadVirtual recognises a connection node.
                        DimensionTreeItems = StoredConnectionService.GetConnections<TM1StoredConnection>(true).Select(x => new SelectionViewModel(x.System, x.FriendlyName, null, false, true, x)).ToList();

                        PADimensionValueModel? value = ParameterValue as PADimensionValueModel;
                        // A value is restored only if it has a server name; otherwise the editor
                        // starts empty.
                        if ((value is not null) && !string.IsNullOrEmpty(value.ServerName))
                        {
                            // A stored dimension whose name starts with "}" would not be listed
                            // with the flag off, so the flag is switched on to make it reachable
                            // again.
                            ShowControlObjects = value.Dimension.StartsWith("}");
                            InitialDimensionTreeValue = $"{value.Dimension}.{value.Subset}";
                            InitialDimensionTreeSelection = new List<string> { $"{value.ServerName}/{value.Dimension}/{value.Subset}" };
                            _selectedSystemName = value.ServerName;
                            _selectedDimensionName = value.Dimension;
                            _selectedSubsetName = value.Subset;

                            // Passing the value lets LoadTree re-check its stored elements.
                            LoadTree(value);
                        }
                    }
                    catch (Exception ex)
                    {
                        await InvokeAsync(() =>
                        {
                            NotificationService.ShowError(new Exception($"Error loading parameter value", ex));
                        });
                    }
                });
                await base.OnInitializedAsync();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError(ex);
            }
            finally
            {
                // Runs even when loading failed, so the loading indicator is always cleared and
                // the view redrawn.
                LoadingVisible = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        public  Task OnShowControlObjectsChanged()
        {
            try
            {
                // The choice is cleared and the root nodes are rebuilt, which throws away
                // dimension lists already loaded under the old flag.
                _selectedSystemName = string.Empty;
                _selectedDimensionName = string.Empty;
                _selectedSubsetName = string.Empty;
                DimensionTreeItems = StoredConnectionService.GetConnections<TM1StoredConnection>(true).Select(x => new SelectionViewModel(x.System, x.FriendlyName, null, false, true, x)).ToList();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError(ex);
            }
            return Task.CompletedTask;
        }

        public void DimensionTreeSelectionChange(List<SelectionViewModel> selectedItems)
        {
            try
            {
                // Only the first selectable item counts. Subset nodes are created with a dimension
                // node as parent, and that node has a connection node as parent. So
                // Parent.Parent.Id is the connection's System.
                var s = selectedItems.Where(s => s.IsSelectable)?.FirstOrDefault();
                if (s == null) return;
                _selectedSystemName = s.Parent.Parent.Id;
                _selectedDimensionName = s.Parent.Id;
                _selectedSubsetName = s.Id;

                InitialDimensionTreeValue = $"{_selectedDimensionName}.{_selectedSubsetName}";
                InitialDimensionTreeSelection = new List<string> { $"{_selectedSystemName}/{_selectedDimensionName}/{_selectedSubsetName}" };
                // Called without a model, so the new member list starts with nothing checked.
                LoadTree();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError(ex);

            }
        }


        /// <summary>
        /// Connection nodes, recognised by their tag, get their dimensions. Nodes at Level 1 are
        /// handled as dimension nodes: the service is obtained for the parent's Id and asked for
        /// the subsets of this node's Id, despite the local variable names.
        /// </summary>
        public void DimensionTreeLoadVirtual(SelectionViewModel item)
        {
            Logger.LogDebug($"DimensionTreeLoadVirtual {item.DisplayName}");
            var serviceProvider = pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>();
            var dropDown = item.Tag as TM1StoredConnection;
            if (dropDown is not null)
            {
                Logger.LogDebug("Loading Dimensions");
                var dimensions = serviceProvider.GetPASubsetService(dropDown.System).GetDimensionNames(ShowControlObjects).ToList();
                Logger.LogDebug(dimensions?.ToDelimitedList(", "));
                // Dimension nodes carry the name string as their tag, so they fail the connection
                // check above on later loads.
                item.Children = dimensions.Select(x => new SelectionViewModel(x, x, item, false, true, x)).ToList();
                return;
            }

            if (item.Level == 1)
            {
                Logger.LogDebug("Loading Subsets");
                var dimension = item.Parent.Id;
                var subset = item.Id;
                Logger.LogDebug($"{dimension}.{subset}");
                var subsets = serviceProvider.GetPASubsetService(dimension).GetSubsets(subset).ToList();
                Logger.LogDebug(subsets?.ToDelimitedList(", "));
                // The subset nodes are given this dimension node as parent, which the parent chain
                // in DimensionTreeSelectionChange depends on.
                item.Children = subsets.Select(x => new SelectionViewModel(x, x, item, true, false, x)).ToList();
            }
        }

        /// <summary>
        /// Throws when no subset is chosen. The element list holds the Ids of the checked members
        /// and can be empty.
        /// </summary>
        public override IParameterValueModel GetParameterValueModel()
        {

            if (string.IsNullOrEmpty(_selectedSubsetName))
            {
                throw new Exception("Missing required Subset");
            }

            var items = MemberTreeSource.Where(x => x.IsSelected).Select(x => x.Id).ToList();
            return new PADimensionValueModel(_selectedSystemName, _selectedDimensionName, _selectedSubsetName, items);
        }

        private void LoadTree(PADimensionValueModel? model = null)
        {
            // The list is reset first, so with no subset it is empty rather than left over from an
            // earlier choice.
            MemberTreeSource = new List<SelectionViewModel>();
            if (string.IsNullOrEmpty(_selectedSubsetName))
            {
                return;
            }
            var paService = pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetPASubsetService(_selectedSystemName);
            MemberTreeSource = paService.GetSubsetElements(_selectedDimensionName, _selectedSubsetName, null).Select(x => new SelectionViewModel(x, x, null, true, false)).ToList();
            if (model is not null)
            {
                // Only stored elements still present in the subset get checked again. Any others
                // are dropped from the next GetParameterValueModel result.
                MemberTreeSource.Where(x => model.Elements.Contains(x.Id)).ToList().ForEach(x => x.IsSelected = true);
            }
        }
    }

}
