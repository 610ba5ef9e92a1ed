/*
 * A dialog component that edits one saved access rule for a dimension, letting the user choose
 * between a manual selection of elements and a single attribute element. On initialization it
 * loads the dimension metadata and builds an attribute tree. It also builds a tree of
 * UserAccessTreeItem nodes seeded from the rule's three element-selection lists, keeping both the
 * root list and a flattened list of the same node objects. The render methods build their markup
 * in code and read ElementTreeSource, which UpdateItemsView points at the roots, the flat list or
 * a filtered subset according to the search text and the show-selected toggle. Submit turns the
 * current state into a new SaveAdaptiveAccessRule through GetAccessRuleModel and closes the dialog
 * with it, while the import and export helpers read and write the same element state as worksheet
 * rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using AccessRules = ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.AccessRules;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Aspose.Cells;
using Microsoft.AspNetCore.Components.Web;
using System;

namespace ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels
{
    public class AccessRulesDialog : ComponentBase
    {
        [Inject] private IUserNotifyService _notificationService { get; set; }
        [Inject] private IUserScopedPluginServiceProviderHostRw _pluginServiceProviderHost { get; set; }
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// Rule passed in by the caller. Its Dimension name selects the dimension to show, and its
        /// access type and selections seed the initial state. It is read during initialization and
        /// never written back; Submit returns a fresh object instead.
        /// </summary>
        [Parameter] public SaveAdaptiveAccessRule AccessRule { get; set; }

        AdaptiveMetadata _adaptiveMetadata;
        AdaptiveDimension _dimension;

        /// <summary>
        /// Manual mode splits into two presentations by dimension structure: flat dimensions use
        /// per-item checkboxes, and balanced trees use per-item toggle buttons that cycle security
        /// types.
        /// </summary>
        public bool IsManualList => IsManual && IsList;
        public bool IsManualTree => IsManual && IsTree;

        public bool IsAttribute => SelectedAccessType == AccessRules.AccessTypeEnum.Attribute;

        public bool IsManual => SelectedAccessType == AccessRules.AccessTypeEnum.Manual;

        /// <summary>
        /// Reads _dimension, so these properties are only usable after OnInitializedAsync has
        /// resolved the dimension.
        /// </summary>
        public bool IsList => _dimension.Structure == AdaptiveDimensionStructureType.Flat;

        public bool IsTree => _dimension.Structure == AdaptiveDimensionStructureType.BalancedTree;
        public bool ShowSelectedOnly { get; set; }

        /// <summary>
        /// Root nodes built by RecurseTree. _entireList holds the same node objects flattened, so a
        /// change made through either list is seen by both.
        /// </summary>
        List<UserAccessTreeItem> _entireTree;

        List<UserAccessTreeItem> _entireList;

        /// <summary>
        /// What the tree view currently binds to. It is the root list in unfiltered tree mode, the
        /// full flat list in unfiltered list mode, or a new list of the visible flat items when a
        /// search or the show-selected filter is active.
        /// </summary>
        public List<UserAccessTreeItem> ElementTreeSource { get; set; }

        public IEnumerable<object> ElementTreeExpandedItems { get; set; }

        /// <summary>
        /// Kept separately so the toggle handler can rewrite its caption in place after the menu
        /// has been built.
        /// </summary>
        ContextMenuItem _showSelectedContextMenuItem;

        public List<ElementSecurityTypeEnum> AvailableElementSecurityTypes { get; set; } = new List<ElementSecurityTypeEnum>()
        {
            ElementSecurityTypeEnum.None, ElementSecurityTypeEnum.ElementOnly, ElementSecurityTypeEnum.ElementAndChildren, ElementSecurityTypeEnum.ElementAndDecendants
        };

        /// <summary>
        /// Render tree sequence numbers are fixed constants so Blazor's diffing can match frames
        /// between renders; each nested fragment starts its own numbering at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "DefaultFocus", MudBlazor.DefaultFocus.FirstChild);
            builder.AddComponentParameter(2, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.AddComponentParameter(3, "DialogActions", (RenderFragment)BuildDialogActions);
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            // The context menu is rendered hidden at the top of the content, and the reference
            // capture stores the instance so ShowTreeContextMenu can open it at the click position
            // later.
            builder.OpenComponent<TelerikContextMenu<ContextMenuItem>>(0);
            builder.AddComponentParameter(1, "Data", TreeMenuItems);
            builder.AddComponentParameter(2, "TextField", "Text");
            builder.AddComponentParameter(3, "SeparatorField", "Separator");
            builder.AddComponentParameter(4, "IconField", "Icon");
            builder.AddComponentParameter(5, "DisabledField", "Disabled");
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<ContextMenuItem>(this, ContextMenuClickHandler));
            builder.AddComponentReferenceCapture(7, menuRef => TreeContextMenuRef = (TelerikContextMenu<ContextMenuItem>)menuRef);
            builder.CloseComponent();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "accessrulesdialog-container");

            builder.OpenElement(10, "div");
            // The value expression lets the radio group identify the bound property; ValueChanged
            // writes straight back to SelectedAccessType, and the next render switches between the
            // manual and attribute panels.
            Expression<Func<AccessRules.AccessTypeEnum>> accessTypeExpression = () => SelectedAccessType;
            builder.OpenComponent<TelerikRadioGroup<AccessTypeModel, AccessRules.AccessTypeEnum>>(11);
            builder.AddComponentParameter(12, "Layout", RadioGroupLayout.Horizontal);
            builder.AddComponentParameter(13, "Data", AccessTypeList);
            builder.AddComponentParameter(14, "Value", SelectedAccessType);
            builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<AccessRules.AccessTypeEnum>(this, value => { SelectedAccessType = value; }));
            builder.AddComponentParameter(16, "ValueExpression", accessTypeExpression);
            builder.CloseComponent();
            builder.CloseElement();

            if (SelectedAccessType == AccessRules.AccessTypeEnum.Manual)
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "tree-search");

                // The combo box serves as a search box: custom text is allowed, and its popup is
                // given zero height so no dropdown list appears. Each value change, debounced by
                // 800 ms, runs SearchTextChanged, which refilters the tree.
                builder.OpenComponent<TelerikComboBox<string, string>>(19);
                builder.AddComponentParameter(20, "Value", TreeSearchText);
                builder.AddComponentParameter(21, "Placeholder", "Search...");
                builder.AddComponentParameter(22, "AllowCustom", true);
                builder.AddComponentParameter(23, "DebounceDelay", 800);
                builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, SearchTextChanged));
                builder.AddComponentParameter(25, "ClearButton", true);
                builder.AddComponentParameter(26, "FillMode", "flat");
                builder.AddComponentParameter(27, "ComboBoxSettings", (RenderFragment)(settingsBuilder =>
                {
                    settingsBuilder.OpenComponent<ComboBoxPopupSettings>(0);
                    settingsBuilder.AddComponentParameter(1, "Height", "0px");
                    settingsBuilder.AddComponentParameter(2, "MaxHeight", "0px");
                    settingsBuilder.CloseComponent();
                }));
                builder.CloseComponent();

                // The menu button passes its mouse event on, so the context menu opens at the
                // pointer coordinates.
                builder.OpenComponent<TelerikButton>(28);
                builder.AddComponentParameter(29, "FillMode", "flat");
                builder.AddComponentParameter(30, "Icon", (object)"fa fas fa-bars");
                builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTreeContextMenu));
                builder.CloseComponent();

                builder.CloseElement();

                // Selection mode is None because access is set through the per-item template
                // controls rather than tree selection. Expanded items are round-tripped through
                // ElementTreeExpandedItems so expansion survives re-renders.
                builder.OpenComponent<TelerikTreeView>(32);
                builder.AddComponentParameter(33, "Data", ElementTreeSource);
                builder.AddComponentParameter(34, "SelectionMode", TreeViewSelectionMode.None);
                builder.AddComponentParameter(35, "Size", "md");
                builder.AddComponentParameter(36, "Class", "accessrules-tree");
                builder.AddComponentParameter(37, "ExpandedItems", ElementTreeExpandedItems);
                builder.AddComponentParameter(38, "ExpandedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, items => { ElementTreeExpandedItems = items; }));
                builder.AddComponentParameter(39, "TreeViewBindings", (RenderFragment)(bindingsBuilder =>
                {
                    bindingsBuilder.OpenComponent<TreeViewBinding>(0);
                    bindingsBuilder.AddComponentParameter(1, "ItemsField", "Children");
                    bindingsBuilder.AddComponentParameter(2, "HasChildrenField", "HasChildren");
                    bindingsBuilder.AddComponentParameter(3, "ItemTemplate", (RenderFragment<object>)BuildTreeItemTemplate);
                    bindingsBuilder.CloseComponent();
                }));
                builder.CloseComponent();

                // The legend explains the toggle images and is shown only for tree dimensions,
                // since flat dimensions use plain checkboxes.
                if (IsTree)
                {
                    builder.AddMarkupContent(40,
                        "<div class=\"legend-container\">" +
                        "<div class=\"legend-item\"><img class=\"accessitem-toggleimg\" src=\"images/accessrules/ExplicitThisItem.svg\" title=\"Access provided to this item\">" +
                        "<div title=\"Access provided to this item\" class=\"legend-text\">Item Only</div></div>" +
                        "<div class=\"legend-item\"><img class=\"accessitem-toggleimg\" src=\"images/accessrules/ExplicitChildren.svg\" title=\"Access provided to this item and children\">" +
                        "<div title=\"Access provided to this item and children\" class=\"legend-text\">Children</div></div>" +
                        "<div class=\"legend-item\"><img class=\"accessitem-toggleimg\" src=\"images/accessrules/ExplicitDescendants.svg\" title=\"Access provided to this item and descendants\">" +
                        "<div title=\"Access provided to this item and descendants\" class=\"legend-text\">Descendants</div></div>" +
                        "<div class=\"legend-item\"><img class=\"accessitem-toggleimg\" src=\"images/accessrules/ImplicitAccess.svg\" title=\"Access inherited from ancestor\">" +
                        "<div title=\"Access inherited from ancestor\" class=\"legend-text\">Inherited Access</div></div>" +
                        "</div>");
                }
            }
            else
            {
                // Attribute mode shows every attribute dimension as a non-selectable parent with
                // its elements beneath it; single selection means AttributeTreeSelectionChange
                // receives at most one element.
                builder.OpenComponent<SearchableTree>(41);
                builder.AddComponentParameter(42, "SelectionMode", TreeSelectionModeEnum.Single);
                builder.AddComponentParameter(43, "Items", AttributeTreeSource);
                builder.AddComponentParameter(44, "IsIndeterminate", false);
                builder.AddComponentParameter(45, "OnSelectionChange", EventCallback.Factory.Create<List<Web.Common.UI.Controls.Treeview.SelectionViewModel>>(this, AttributeTreeSelectionChange));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Item template for both presentations. The context is the bound UserAccessTreeItem, and
        /// the context menu event is suppressed on the text so the browser menu does not appear
        /// over the item.
        /// </summary>
        private RenderFragment BuildTreeItemTemplate(object context) => builder =>
        {
            var accessItem = context as UserAccessTreeItem;
            // The checkbox id embeds the item ID, so item 42 gets "accessitem_42". The label's for
            // attribute points at it, making a click on the name toggle the checkbox.
            var checkBoxId = $"accessitem_{accessItem.ID}";

            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "k-treeview-leaf-text");
            builder.AddEventPreventDefaultAttribute(2, "oncontextmenu", true);

            // In list mode the checkbox binds directly to HasFlatAccess. In tree mode the button
            // calls ExecuteToggleUserAccess and shows the image and tooltip the item reports for
            // its current state.
            if (IsList)
            {
                Expression<Func<bool>> accessExpression = () => accessItem.HasFlatAccess;
                builder.OpenComponent<TelerikCheckBox<bool>>(3);
                builder.AddComponentParameter(4, "Id", checkBoxId);
                builder.AddComponentParameter(5, "Class", "node-checkbox");
                builder.AddComponentParameter(6, "Value", accessItem.HasFlatAccess);
                builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { accessItem.HasFlatAccess = value; }));
                builder.AddComponentParameter(8, "ValueExpression", accessExpression);
                builder.CloseComponent();

                builder.OpenElement(9, "label");
                builder.AddAttribute(10, "for", checkBoxId);
                builder.AddAttribute(11, "class", "k-treeview-leaf-text");
                builder.AddEventPreventDefaultAttribute(12, "oncontextmenu", true);
                builder.AddContent(13, accessItem.DisplayName);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<TelerikButton>(14);
                builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, e => { accessItem.ExecuteToggleUserAccess(); }));
                builder.AddComponentParameter(16, "Class", "accessitem-togglebtn");
                builder.AddComponentParameter(17, "Title", accessItem.ToggleToolTip);
                builder.AddComponentParameter(18, "FillMode", "flat");
                builder.AddComponentParameter(19, "Size", "sm");
                builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(imageBuilder =>
                {
                    imageBuilder.OpenElement(0, "img");
                    imageBuilder.AddAttribute(1, "class", "accessitem-toggleimg");
                    imageBuilder.AddAttribute(2, "src", "images/accessrules/" + accessItem.ImageName + ".svg");
                    imageBuilder.AddAttribute(3, "title", accessItem.ToggleToolTip);
                    imageBuilder.CloseElement();
                }));
                builder.CloseComponent();

                builder.AddContent(21, accessItem.DisplayName);
            }

            builder.CloseElement();
        };

        /// <summary>
        /// Ok submits the built rule, and Cancel closes the dialog with no result.
        /// </summary>
        private void BuildDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "ButtonType", MudBlazor.ButtonType.Submit);
            builder.AddComponentParameter(2, "Color", MudBlazor.Color.Primary);
            builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "Ok")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(5);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(textBuilder => textBuilder.AddContent(0, "Cancel")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Resolves the plugin services for the current user, then loads metadata and looks up the
        /// dimension by the rule's Dimension name. Everything below depends on _dimension being
        /// set.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            AdaptiveServiceProvider asp = _pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>();

            _adaptiveMetadata = await asp.GetAdaptiveMetadata();
            _dimension = _adaptiveMetadata.GetDimension(AccessRule.Dimension);

            SelectedAccessType = AccessRule.AccessType;

            _showSelectedContextMenuItem = new ContextMenuItem("toggleview", "Show Selected Only");

            // The entry built with true is passed as the separator, matching the SeparatorField
            // binding in BuildDialogContent.
            TreeMenuItems = new List<ContextMenuItem>()
            {
              new ContextMenuItem("selectall", "Select All"),
              new ContextMenuItem("selectnone", "Select None"),
              new ContextMenuItem(true),
              _showSelectedContextMenuItem
            };

            SaveAdaptiveAccessRule save = AccessRule;
            // For each attribute dimension, one parent node tagged with the dimension is built
            // with one child per flat-list element tagged with that element. The tags are what
            // AttributeTreeSelectionChange reads back.
            if (_dimension.AttributeDimensions != null)
            {
                var atrSource = new List<Web.Common.UI.Controls.Treeview.SelectionViewModel>();

                foreach (var ad in _dimension.AttributeDimensions)
                {
                    var el = new Web.Common.UI.Controls.Treeview.SelectionViewModel(ad.InternalId, ad.Name, null, isSelectable: false, tag: ad);
                    var flatList = ad?.GetFlatList();
                    foreach (var g in flatList)
                    {
                        var item = new Web.Common.UI.Controls.Treeview.SelectionViewModel(g.Id.ToString(), g.Name, el, true, false, g);
                        // A child is preselected only when the saved rule is an attribute rule and
                        // both the dimension's InternalId and the element Id match. The same match
                        // restores the two selection fields, so pressing Ok without changes
                        // returns the saved attribute.
                        if (save.AccessType == AccessRules.AccessTypeEnum.Attribute && ad.InternalId == save.AttributeDimension && g.Id == save.AttributeElement)
                        {
                            item.IsSelected = true;
                            (_selectedAttributeDimension, _selectedAttribute) = (ad, g);
                        }
                        el.Children.Add(item);
                    }

                    atrSource.Add(el);
                }

                AttributeTreeSource = atrSource;
            }


            // Maps element Id to its saved security type. The three lists are applied in order, so
            // an Id listed more than once keeps the last type; for example, Id 7 in both the
            // single and descendants lists ends as ElementAndDecendants.
            var accessRulesLookup = new Dictionary<long, ElementSecurityTypeEnum>();
            if (save is not null && save.AccessType == AccessRules.AccessTypeEnum.Manual)
            {
                save.SingleElementSelection.ForEach(x => accessRulesLookup[x] = ElementSecurityTypeEnum.ElementOnly);
                save.ElementAndChildrenSelection.ForEach(x => accessRulesLookup[x] = ElementSecurityTypeEnum.ElementAndChildren);
                save.ElementAndDescendantsSelection.ForEach(x => accessRulesLookup[x] = ElementSecurityTypeEnum.ElementAndDecendants);
            }

            // Builds the node tree with the saved types, then flattens it. The flat list is what
            // filtering, select none and GetAccessRuleModel iterate.
            _entireTree = RecurseTree(null, _dimension.Items, accessRulesLookup);
            _entireList = _entireTree.Flatten(x => x.Children).ToList();

            //ensure all rules are visible so the expand button defaults to expanded
            _entireList.Where(x => x.ElementSecurityType != ElementSecurityTypeEnum.None).ToList().ForEach(x =>
            {
                x.EnsureVisible();
            });

            SelectedAccessType = save.AccessType;

            // The expanded set is read after EnsureVisible has run, so nodes opened to reveal
            // saved rules start expanded in the tree view.
            ElementTreeExpandedItems = _entireTree.Flatten(x => x.Children).Where(x => x.IsExpanded).ToList();
            UpdateItemsView();
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Stores the new text and rebuilds the visible set. Failures are shown to the user as a
        /// notification rather than thrown out of the event handler.
        /// </summary>
        private void SearchTextChanged(string searchText)
        {
            try
            {
                TreeSearchText = searchText;
                UpdateItemsView();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        /// <summary>
        /// Handles the three menu ids. After any of them the roots recompute effective access so
        /// inherited state matches the edit, and the component re-renders.
        /// </summary>
        private Task ContextMenuClickHandler(ContextMenuItem itm)
        {
            try
            {
                if (itm.Id == "selectall")
                {
                    // Sets HasFlatAccess only on the items currently in ElementTreeSource. In list
                    // mode or a filtered view that is the displayed flat items; in an unfiltered
                    // tree it is the root nodes.
                    ElementTreeSource.ForEach(x => x.HasFlatAccess = true);
                }
                else if (itm.Id == "selectnone")
                {
                    // Select none in tree mode clears every node through _entireList, not just the
                    // displayed ones.
                    if (IsList)
                    {
                        ElementTreeSource.ForEach(x => x.HasFlatAccess = false);
                    }
                    else
                    {
                        _entireList.ForEach(x => x.HasFlatAccess = false);
                    }
                }
                else if (itm.Id == "toggleview")
                {
                    // Flips the filter and its caption, then rebuilds the view so the tree shows
                    // only items that carry a rule, or everything again.
                    ShowSelectedOnly = !ShowSelectedOnly;
                    _showSelectedContextMenuItem.Text = ShowSelectedOnly ? "Show All Items" : "Show Selected Items Only";
                    UpdateItemsView();
                }

                _entireTree.ForEach(x => x.UpdateEffectiveAccess(false, false));
                StateHasChanged();
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Options for the radio group; Selection maps to the Manual access type. No None option is
        /// offered, although GetAccessRuleModel handles None.
        /// </summary>
        public List<AccessTypeModel> AccessTypeList { get; } = new List<AccessTypeModel>()
        {
            new AccessTypeModel()
            {
                Text = "Selection",
                Value = AccessRules.AccessTypeEnum.Manual
            },
            new AccessTypeModel()
            {
                Text = "Attribute",
                Value = AccessRules.AccessTypeEnum.Attribute
            }
        };

        public AccessRules.AccessTypeEnum SelectedAccessType { get; set; }

        /// <summary>
        /// Row type for the radio group data, holding the label and the access type it selects.
        /// </summary>
        public class AccessTypeModel
        {
            public string Text { get; set; }
            public AccessRules.AccessTypeEnum Value { get; set; }
        }


        public bool HasAttributeDimensions
        {
            get
            {
                return _dimension.AttributeDimensions.Any();
            }
        }

        /// <summary>
        /// Attribute tree items, filled during initialization only when the dimension has attribute
        /// dimensions, and otherwise left empty.
        /// </summary>
        public List<SelectionViewModel> AttributeTreeSource { get; set; } = new List<SelectionViewModel>();

        /// <summary>
        /// Opens the captured context menu at the click's client coordinates and reports any
        /// failure as a notification.
        /// </summary>
        private async Task ShowTreeContextMenu(MouseEventArgs e)
        {
            try
            {
                await TreeContextMenuRef.ShowAsync(e.ClientX, e.ClientY);
            }
            catch (Exception ex)
            {
                _notificationService.ShowError(ex);
            }
        }

        public TelerikContextMenu<ContextMenuItem> TreeContextMenuRef { get; set; }

        public string TreeSearchText { get; set; }

        public List<ContextMenuItem> TreeMenuItems { get; set; }

        /// <summary>
        /// Builds UserAccessTreeItem nodes depth first, mirroring the members' Items hierarchy.
        /// Each node gets its parent reference and its saved security type, or None when its Id is
        /// not in the lookup or the lookup is null.
        /// </summary>
        List<UserAccessTreeItem> RecurseTree(UserAccessTreeItem parent, List<AdaptiveMember> members, Dictionary<long, ElementSecurityTypeEnum> accessRulesLookup)
        {
            var newList = new List<UserAccessTreeItem>();

            foreach (var member in members)
            {
                var secType = accessRulesLookup is not null ? accessRulesLookup.GetValueOrDefault(member.Id, ElementSecurityTypeEnum.None) : ElementSecurityTypeEnum.None;

                var item = new UserAccessTreeItem((int)member.Id, member.Name, secType, parent);
                // Children are built before the root's access update below, so the whole subtree
                // exists when a root pushes its rules downward.
                item.Children = RecurseTree(item, member.Items, accessRulesLookup);

                // Only root nodes trigger the update, once each, after their full subtree is
                // attached.
                if (parent == null)
                {
                    //have to necessarily force the rules down the tree
                    item.UpdateEffectiveAccess(false, false);
                }


                newList.Add(item);
            }

            return newList;
        }

        /// <summary>
        /// Recomputes IsVisible on every node and then picks the list the tree view binds to. The
        /// search match is case-insensitive and by substring, so the text "Nor" matches "North" and
        /// "Minor".
        /// </summary>
        private void UpdateItemsView()
        {
            var searchTextLower = (TreeSearchText ?? string.Empty).ToLower();

            var applyFilter = !string.IsNullOrEmpty(searchTextLower);
            if (applyFilter)
            {
                _entireList.ForEach(x => x.IsVisible = x.DisplayName.ToLower().Contains(searchTextLower));
            }
            else
            {
                _entireList.ForEach(x => x.IsVisible = true);
            }

            if (ShowSelectedOnly)
            {
                // Show-selected narrows the search result further: a node stays visible only if it
                // already matched and has an item, children or descendants rule.
                _entireList.ForEach(x => x.IsVisible = x.IsVisible && (x.IsChildren || x.IsDescendants || x.IsThisItem) && ShowSelectedOnly);
            }


            // With any filter active the view binds to a new flat list of just the visible nodes,
            // so matches from any depth are listed together.
            if (applyFilter || ShowSelectedOnly)
            {
                ElementTreeSource = _entireList.Where(x => x.IsVisible).ToList();
            }
            else
            {
                // Unfiltered, list dimensions bind the whole flat list and tree dimensions bind
                // the roots, letting the tree view walk Children itself.
                ElementTreeSource = IsList ? _entireList : _entireTree;
            }

            StateHasChanged();
        }

        /// <summary>
        /// Current attribute choice, set either from the saved rule during initialization or by the
        /// attribute tree's selection callback.
        /// </summary>
        AdaptiveMember _selectedAttribute;
        AdaptiveDimension _selectedAttributeDimension;


        private void AttributeTreeSelectionChange(List<Web.Common.UI.Controls.Treeview.SelectionViewModel> obj)
        {
            // The selected element's parent node was built with the attribute dimension as its
            // tag, and the element node with the member, so both are recovered from the tags. An
            // empty selection sets both to null.
            _selectedAttributeDimension = obj.FirstOrDefault()?.Parent.Tag as AdaptiveDimension;
            _selectedAttribute = obj.FirstOrDefault()?.Tag as AdaptiveMember;
        }

        /// <summary>
        /// Builds a new rule from the dialog state without changing AccessRule. Only the fields for
        /// the chosen access type are filled; with None just the dimension name is set.
        /// </summary>
        public SaveAdaptiveAccessRule GetAccessRuleModel()
        {
            var accessRule = new SaveAdaptiveAccessRule()
            {
                Dimension = _dimension.Name,
            };

            if (SelectedAccessType == AccessRules.AccessTypeEnum.None)
            {
                return accessRule;
            }

            if (SelectedAccessType == AccessRules.AccessTypeEnum.Attribute)
            {
                accessRule.AccessType = AccessRules.AccessTypeEnum.Attribute;
                accessRule.AttributeDimension = _selectedAttributeDimension?.InternalId;
                // An empty attribute selection is stored as element -1 and a null attribute
                // dimension.
                accessRule.AttributeElement = _selectedAttribute?.Id ?? -1;
            }
            else if (SelectedAccessType == AccessRules.AccessTypeEnum.Manual)
            {
                accessRule.AccessType = AccessRules.AccessTypeEnum.Manual;
                // Each manual list collects the IDs of nodes whose own security type matches, read
                // from the whole flat list. Nodes hidden by a filter are still included, and
                // inherited access is not stored.
                accessRule.SingleElementSelection = _entireList.Where(x => x.ElementSecurityType == ElementSecurityTypeEnum.ElementOnly).Select(x => x.ID).ToList();
                accessRule.ElementAndChildrenSelection = _entireList.Where(x => x.ElementSecurityType == ElementSecurityTypeEnum.ElementAndChildren).Select(x => x.ID).ToList();
                accessRule.ElementAndDescendantsSelection = _entireList.Where(x => x.ElementSecurityType == ElementSecurityTypeEnum.ElementAndDecendants).Select(x => x.ID).ToList();
            }

            return accessRule;
        }

        /// <summary>
        /// Closes the dialog with the built rule as its result; Cancel closes it with no result.
        /// </summary>
        private void Submit()
        {
            MudDialog.Close(GetAccessRuleModel());
        }

        private void Cancel()
        {
            MudDialog.Cancel();
        }

        /// <summary>
        /// Applies a worksheet to the displayed items. Row 0 holds headers, and each later row is
        /// matched to an item and given its Access value.
        /// </summary>
        private void DoImport()
        {
            string importFile = "";
            if (!string.IsNullOrEmpty(importFile))
            {
                Aspose.Cells.License excelLicense = new Aspose.Cells.License();
                excelLicense.SetLicense("Aspose.Cells.lic");

                Workbook workbookDocument = new Workbook(importFile);

                var workSheet = workbookDocument.Worksheets.FirstOrDefault();

                if (workSheet is null)
                {
                    throw new Exception("Missing Worksheet");
                }

                int nameIndex = -1;
                int idIndex = -1;
                int accessIndex = -1;

                var maxCol = workSheet.Cells.MaxDataColumn;
                var maxRow = workSheet.Cells.MaxDataRow;

                // Headers are matched by exact text, so "Name", "ID" and "Access" must use that
                // spelling and case. If a header appears twice, the rightmost column wins.
                for (int col = 0; col <= maxCol; col++)
                {
                    var currHeader = workSheet.Cells[0, col].Value?.ToString();
                    if (currHeader == "Name")
                    {
                        nameIndex = col;
                    }

                    if (currHeader == "ID")
                    {
                        idIndex = col;
                    }

                    if (currHeader == "Access")
                    {
                        accessIndex = col;
                    }
                }

                // At least one way to identify a row is required, either ID or Name, and the
                // Access column is always required.
                if (nameIndex == -1 && idIndex == -1)
                {
                    throw new Exception("Missing required Name or ID column");
                }

                if (accessIndex == -1)
                {
                    throw new Exception("Missing required Access column");
                }

                var flatList = ElementTreeSource.Flatten(x => x.Children).ToList();

                // Data rows run from 1 to the last row with data. The lookup covers
                // ElementTreeSource plus every node's Children, so it tracks what is currently
                // displayed.
                for (int currRow = 1; currRow <= maxRow; currRow++)
                {
                    UserAccessTreeItem item = null;

                    // The ID is tried first by comparing it as a string; the name is tried only if
                    // the ID found nothing. A row matching neither stops the whole import with an
                    // exception naming the zero-based row index.
                    if (idIndex >= 0)
                    {
                        var id = workSheet.Cells[currRow, idIndex].Value?.ToString();
                        item = flatList.FirstOrDefault(x => x.ID.ToString() == id);
                    }

                    if (item is null && nameIndex >= 0)
                    {
                        var name = workSheet.Cells[currRow, nameIndex].Value?.ToString();
                        item = flatList.FirstOrDefault(x => x.DisplayName == name);
                    }

                    if (item is null)
                    {
                        throw new Exception($"Entry on row '{currRow}' does not match a dimension item.");
                    }

                    var accessStr = workSheet.Cells[currRow, accessIndex].Value?.ToString();
                    // An empty Access cell leaves the item unchanged. Otherwise list mode expects
                    // "True" or "False" and tree mode expects an ElementSecurityTypeEnum name such
                    // as "ElementOnly". Values that fail to parse are skipped silently.
                    if (!string.IsNullOrEmpty(accessStr))
                    {
                        if (IsList)
                        {
                            if (bool.TryParse(accessStr, out bool boolVal))
                            {
                                item.HasFlatAccess = boolVal;
                            }
                        }
                        else
                        {

                            if (Enum.TryParse<ElementSecurityTypeEnum>(accessStr, out ElementSecurityTypeEnum secType))
                            {
                                item.ElementSecurityType = secType;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Writes the displayed items, including nested children, as rows under an ID, Name and
        /// Access header. The format matches what DoImport reads back.
        /// </summary>
        private void DoExport()
        {
            string saveFile = string.Empty;
            if (!string.IsNullOrEmpty(saveFile))
            {
                //now generate the excel file from this VV
                Aspose.Cells.License excelLicense = new Aspose.Cells.License();
                excelLicense.SetLicense("Aspose.Cells.lic");

                Workbook workbookDocument = new Workbook();

                var workSheet = workbookDocument.Worksheets[0];

                List<string> headerVals = new List<string>();
                headerVals.AddRange(new string[] { "ID", "Name", "Access" });

                workSheet.Cells.ImportArray(headerVals.ToArray(), 0, 0, false);

                var currRow = 1;

                var flatList = ElementTreeSource.Flatten(x => x.Children).ToList();

                foreach (var item in flatList)
                {
                    List<string> vals = new List<string>();
                    // The Access column uses the same text the importer parses: the bool text of
                    // HasFlatAccess for lists, and the enum name of ElementSecurityType for trees.
                    vals.AddRange(new string[]
                    {
                        item.ID.ToString(),
                        item.DisplayName,
                        IsList ? item.HasFlatAccess.ToString() : item.ElementSecurityType.ToString()
                    });

                    workSheet.Cells.ImportArray(vals.ToArray(), currRow, 0, false);

                    currRow++;
                }


                workbookDocument.Save(saveFile, SaveFormat.Xlsx);

            }
        }
    }
}
