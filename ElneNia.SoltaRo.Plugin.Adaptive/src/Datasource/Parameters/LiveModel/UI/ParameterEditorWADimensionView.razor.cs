/*
 * Blazor parameter editor for choosing an Adaptive dimension, a burst type and a display type. On
 * initialization it loads the dimensions from the plugin's adaptive metadata, sorted by name. If
 * an AIValueModel is already set, it restores the selections and builds two trees: the dimension's
 * element hierarchy and a two-level attribute tree. LoadTree rebuilds both trees whenever the
 * selected dimension changes. GetParameterValueModel reads the selections and checked nodes back
 * into a new AIValueModel.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.Utils.Static.LinqExtensions;
using Telerik.Blazor.Components;


namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.LiveModel.UI
{
    public partial class ParameterEditorWADimensionView : ParameterEditorBase
    {
        public static string Name = "Workday Adaptive Dimension";

        /// <summary>
        /// Set only during initialization; when no Adaptive connection exists, this field and
        /// AIDimensions both stay null.
        /// </summary>
        private ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.AdaptiveMetadata _aiAdaptiveMetadata;
        public List<AdaptiveDimension> AIDimensions { get; set; }
        public IEnumerable<string> BurstTypes { get; set; }
        public IEnumerable<string> DisplayTypes { get; set; }
        public IEnumerable<AdaptiveMember> Attributes { get; set; }
        public IEnumerable<AdaptiveMember> Filters { get; set; }
        public bool LoadingVisible { get; set; }
        public List<SelectionViewModel> AIElementTreeSource { get; set; }
        public List<SelectionViewModel> AttributeTreeSource { get; set; }

        public string SelectedDisplayType { get; set; }
        /// <summary>
        /// Holds the chosen dimension's InternalId, not its name, while the value model stores the
        /// name, so both directions translate through AIDimensions.
        /// </summary>
        public string SelectedDimension { get; set; }
        public string SelectedBurstType { get; set; }

        protected override async Task OnInitializedAsync()
        {
            try
            {

                // Filled before the connection check so the type lists are set even when the
                // method returns early.
                DisplayTypes = Enum.GetNames(typeof(DisplayTypeEnum));
                BurstTypes = Enum.GetNames(typeof(BurstTypeEnum));

                LoadingVisible = true;
                if (!StoredConnectionService.HasConnections<Connections.AdaptiveStoredConnection>())
                {
                    return;
                }

                _aiAdaptiveMetadata = await ((IPluginServiceProviderHostRw)pluginServiceProviderHost).GetPluginServiceProvider<Adaptive.Plugin.AdaptiveServiceProvider>().GetAdaptiveMetadata();
                AIDimensions = _aiAdaptiveMetadata.GetDimensions().OrderBy(x => x.Name).ToList();

                var parameterValueModel = ParameterValue;
                if (parameterValueModel is AIValueModel model)
                {
                    // Matches the stored dimension by name; if none matches, SelectedDimension
                    // becomes null.
                    SelectedDimension = AIDimensions.FirstOrDefault(x => x.Name == model.DimensionName)?.InternalId;
                    SelectedBurstType = model.BurstType.ToString();
                    SelectedDisplayType = model.DisplayType.ToString();

                    LoadTree(model);
                }

            }
            catch (Exception ex)
            {
                NotificationService.ShowError(ex);
            }
            finally
            {
                LoadingVisible = false;
            }
        }

        public override IParameterValueModel GetParameterValueModel()
        {
            // Throws when no dimension is chosen or the choice is unknown; Enum.Parse below also
            // throws if either type string is still null.
            var dimension = AIDimensions.FirstOrDefault(x => x.InternalId == SelectedDimension);

            if (dimension is null)
            {
                throw new Exception("Missing required Dimension");
            }

            var burstType = Enum.Parse<BurstTypeEnum>(SelectedBurstType);
            var displayType = Enum.Parse<DisplayTypeEnum>(SelectedDisplayType);


            if (burstType == BurstTypeEnum.None)
            {
                // Without bursting, no attribute or element selection is kept, so empty values are
                // passed and the trees are not read.
                return new AIValueModel(dimension.Name, BurstTypeEnum.None, displayType, string.Empty, 0L, new List<int>(), null);
            }

            var attrDimension = string.Empty;
            long attrElement = 0;

            // Only the first checked node in the flattened attribute tree counts, so at most one
            // attribute element is stored.
            var attributeNode = AttributeTreeSource.Flatten(x => x.Children).FirstOrDefault(x => x.IsSelected);
            if (attributeNode != null)
            {
                // Parent.Id holds the attribute dimension's InternalId, while the leaf Id is a
                // numeric element id, e.g. parent "12", leaf "345" gives attrDimension "12",
                // attrElement 345.
                attrDimension = attributeNode.Parent.Id;
                attrElement = int.Parse(attributeNode.Id);
            }

            // Every checked element at any depth joins the manual selection, in tree order; ids
            // are parsed back from the strings set by AIBuildTreeRecurse.
            var manualSelection = AIElementTreeSource.Flatten(x => x.Children).Where(x => x.IsSelected).Select(x => int.Parse(x.Id)).ToList();
            return new AIValueModel(dimension.Name, burstType, displayType, attrDimension, attrElement, manualSelection, null);
        }

        /// <summary>
        /// Rebuilds both trees without a model, so earlier checks are dropped; errors go to the
        /// notification service instead of propagating.
        /// </summary>
        public void OnSelectedDimensionChanged(object selectedItem)
        {
            try
            {
                LoadTree();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Builds both trees for SelectedDimension, and a model, passed only during initialization,
        /// restores its checked nodes. An unknown dimension leaves the previous trees in place.
        /// </summary>
        private void LoadTree(AIValueModel model = null)
        {
            var dimension = AIDimensions.FirstOrDefault(x => x.InternalId == SelectedDimension);
            if (dimension is not null)
            {
                AIElementTreeSource = AIBuildTreeRecurse(dimension.Items);

                var attributeTreeSource = new List<SelectionViewModel>();
                foreach (var dim in dimension.AttributeDimensions)
                {
                    var attributeItem = new SelectionViewModel(dim.InternalId, dim.Name);
                    // Each attribute dimension becomes a root keyed by its InternalId, with its
                    // flat elements as children; this is why GetParameterValueModel reads the
                    // dimension from Parent.Id.
                    attributeItem.Children = dim.GetFlatList().Select(x => new SelectionViewModel(x.Id.ToString(), x.Name, attributeItem, true)).ToList();
                    attributeTreeSource.Add(attributeItem);
                }
                AttributeTreeSource = attributeTreeSource;

                if (model is not null)
                {
                    if (model.BurstType == BurstTypeEnum.Attribute)
                    {
                        // Matches by element id across all attribute dimensions, so if two
                        // dimensions share an id, only the first match is checked.
                        var v = AttributeTreeSource.Flatten(x => x.Children).FirstOrDefault(x => x.Id == model.AttributeOptions.AttributeElement.ToString());
                        if (v is not null)
                        {
                            v.IsSelected = true;
                        }
                    }
                    else if (model.BurstType == BurstTypeEnum.Manual)
                    {
                        // Flattened once so each stored id is looked up in a list; ids no longer
                        // in the tree are ignored.
                        var selectionViewModels = AIElementTreeSource.Flatten(x => x.Children).ToList();
                        foreach (var id in model.ManualOptions.ManualSelection)
                        {
                            var v = selectionViewModels.FirstOrDefault(x => x.Id == id.ToString());
                            if (v is not null)
                            {
                                v.IsSelected = true;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Mirrors the member hierarchy depth-first, giving each node its parent and using the
        /// numeric id, as a string, as its key.
        /// </summary>
        private List<SelectionViewModel> AIBuildTreeRecurse(List<AdaptiveMember> members, SelectionViewModel parent = null)
        {
            var selectionViewModels = new List<SelectionViewModel>();

            foreach (var item in members)
            {
                var newvm = new SelectionViewModel(item.Id.ToString(), item.Name, parent, true);
                newvm.Children = AIBuildTreeRecurse(item.Items, newvm);
                selectionViewModels.Add(newvm);
            }

            return selectionViewModels;
        }
    }


}
