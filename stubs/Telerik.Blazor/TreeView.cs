// Stand-in for Telerik UI for Blazor: TreeView as nested lists over hierarchical Data, with expansion, selection, double click and drag and drop.
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Telerik.Blazor.Components
{
    public class TreeViewExpandEventArgs : EventArgs
    {
        public object Item { get; set; }
        public bool Expanded { get; set; }
    }

    public class TreeViewItemDoubleClickEventArgs : EventArgs
    {
        public object Item { get; set; }
        public EventArgs EventArgs { get; set; }
    }

    public class TreeViewItemClickEventArgs : TreeViewItemDoubleClickEventArgs
    {
    }

    /// <summary>Raised by the tree an item was dragged from; the destination may be another tree of the page.</summary>
    public class TreeViewDropEventArgs : EventArgs
    {
        public object Item { get; set; }
        /// <summary>The item dropped on, or null for a drop on the tree's empty space.</summary>
        public object DestinationItem { get; set; }
        public TelerikTreeView DestinationTreeView { get; set; }
        public TreeViewDropPosition DropPosition { get; set; }
    }

    /// <summary>How the items of one level (or of every level when Level is not set; such bindings combine) are read.</summary>
    public class TreeViewBinding : ComponentBase, IDisposable
    {
        [Parameter] public int? Level { get; set; }
        [Parameter] public string TextField { get; set; } = "Text";
        [Parameter] public string ItemsField { get; set; } = "Items";
        [Parameter] public string HasChildrenField { get; set; } = "HasChildren";
        [Parameter] public string IdField { get; set; } = "Id";
        [Parameter] public string ParentIdField { get; set; }
        [Parameter] public string IconField { get; set; } = "Icon";
        [Parameter] public RenderFragment<object> ItemTemplate { get; set; }

        [CascadingParameter] public TelerikTreeView TreeView { get; set; }

        protected override void OnInitialized() => TreeView?.AddBinding(this);

        public void Dispose() => TreeView?.RemoveBinding(this);
    }

    public class TelerikTreeView : TelerikComponentBase
    {
        [Parameter] public IEnumerable<object> Data { get; set; }
        [Parameter] public RenderFragment TreeViewBindings { get; set; }
        [Parameter] public IEnumerable<object> ExpandedItems { get; set; }
        [Parameter] public EventCallback<IEnumerable<object>> ExpandedItemsChanged { get; set; }
        [Parameter] public IEnumerable<object> SelectedItems { get; set; }
        [Parameter] public EventCallback<IEnumerable<object>> SelectedItemsChanged { get; set; }
        [Parameter] public TreeViewSelectionMode SelectionMode { get; set; }
        [Parameter] public bool Draggable { get; set; }
        [Parameter] public EventCallback<TreeViewExpandEventArgs> OnExpand { get; set; }
        [Parameter] public EventCallback<TreeViewItemClickEventArgs> OnItemClick { get; set; }
        [Parameter] public EventCallback<TreeViewItemDoubleClickEventArgs> OnItemDoubleClick { get; set; }
        [Parameter] public EventCallback<TreeViewDropEventArgs> OnDrop { get; set; }

        [Inject] private NavigationManager Navigation { get; set; }

        private readonly List<TreeViewBinding> _bindings = new();

        /// <summary>The item being dragged in one user's page (keyed by that circuit's NavigationManager), shared by its trees.</summary>
        private sealed class DragState
        {
            public TelerikTreeView Source;
            public object Item;
        }

        private static readonly ConditionalWeakTable<NavigationManager, DragState> Drags = new();

        private DragState Drag => Drags.GetValue(Navigation, _ => new DragState());

        internal void AddBinding(TreeViewBinding binding)
        {
            _bindings.Add(binding);
            StateHasChanged();
        }

        internal void RemoveBinding(TreeViewBinding binding) => _bindings.Remove(binding);

        /// <summary>Draws the tree again from Data (after the caller changed it in place).</summary>
        public void Rebind() => StateHasChanged();

        private TreeViewBinding BindingFor(int level) =>
            _bindings.FirstOrDefault(b => b.Level == level) ?? Combined(_bindings.Where(b => b.Level == null));

        private static readonly TreeViewBinding Default = new();

        /// <summary>The level-less bindings as one: each parameter as the binding that sets it gives it.</summary>
        private static TreeViewBinding Combined(IEnumerable<TreeViewBinding> bindings)
        {
            var combined = new TreeViewBinding();
            foreach (var binding in bindings)
                foreach (var p in typeof(TreeViewBinding).GetProperties().Where(p => p.IsDefined(typeof(ParameterAttribute), false)))
                    if (!Equals(p.GetValue(binding), p.GetValue(Default)))
                        p.SetValue(combined, p.GetValue(binding));
            return combined;
        }

        private List<object> ChildrenOf(object item, TreeViewBinding binding) =>
            binding.ParentIdField != null
                ? (Data ?? Enumerable.Empty<object>()).Where(d => Equals(FieldAccessor.Get(d, binding.ParentIdField), FieldAccessor.Get(item, binding.IdField))).ToList()
                : FieldAccessor.Children(item, binding.ItemsField).ToList();

        private bool HasChildren(object item, TreeViewBinding binding, List<object> children) =>
            FieldAccessor.Has(item, binding.HasChildrenField) ? FieldAccessor.IsTrue(item, binding.HasChildrenField) : children.Count > 0;

        /// <summary>
        /// Items here respond only to the mouse, because this stub handles no focus, arrow keys or
        /// Enter. Telerik's TreeView supports keyboard navigation and selection.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-treeview", "min-height:1.5em;");
            builder.AddEventPreventDefaultAttribute(904, "ondragover", true);
            builder.AddAttribute(905, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => { }));
            builder.AddEventPreventDefaultAttribute(906, "ondrop", true);
            builder.AddAttribute(907, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => DropAsync(null, e)));
            builder.OpenComponent<CascadingValue<TelerikTreeView>>(1);
            builder.AddComponentParameter(2, "Value", this);
            builder.AddComponentParameter(3, "IsFixed", true);
            builder.AddComponentParameter(4, "ChildContent", TreeViewBindings);
            builder.CloseComponent();
            var data = Data ?? Enumerable.Empty<object>();
            var root = BindingFor(0);
            if (root.ParentIdField != null)
                data = data.Where(d => FieldAccessor.Get(d, root.ParentIdField) == null).ToList();
            BuildLevel(builder, data, 0);
            builder.CloseElement();
        }

        private void BuildLevel(RenderTreeBuilder builder, IEnumerable<object> items, int level)
        {
            var binding = BindingFor(level);
            builder.OpenElement(10, "ul");
            builder.AddAttribute(11, "class", "k-treeview-group");
            builder.AddAttribute(12, "style", "list-style:none;margin:0;padding-left:" + (level == 0 ? "0" : "16px") + ";");
            foreach (var item in items)
            {
                var children = ChildrenOf(item, binding);
                var expanded = ExpandedItems?.Contains(item) == true;
                var selected = SelectedItems?.Contains(item) == true;
                builder.OpenElement(13, "li");
                builder.AddAttribute(14, "class", "k-treeview-item");
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "k-treeview-toggle");
                builder.AddAttribute(17, "style", "display:inline-block;width:16px;cursor:pointer;");
                if (HasChildren(item, binding, children))
                {
                    builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(item, !expanded)));
                    builder.AddContent(19, expanded ? "\u25BE" : "\u25B8");
                }
                builder.CloseElement();
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", Css("k-treeview-leaf", selected ? "k-selected" : null));
                builder.AddAttribute(22, "style", selected ? "background:#dbe9ff;cursor:pointer;" : "cursor:pointer;");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => ClickAsync(item, e)));
                builder.AddAttribute(24, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnItemDoubleClick.InvokeAsync(new TreeViewItemDoubleClickEventArgs { Item = item, EventArgs = e })));
                if (Draggable)
                {
                    builder.AddAttribute(25, "draggable", "true");
                    builder.AddAttribute(26, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { Drag.Source = this; Drag.Item = item; }));
                }
                builder.AddEventPreventDefaultAttribute(27, "ondragover", true);
                builder.AddAttribute(28, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => { }));
                builder.AddEventPreventDefaultAttribute(29, "ondrop", true);
                builder.AddEventStopPropagationAttribute(30, "ondrop", true);
                builder.AddAttribute(31, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => DropAsync(item, e)));
                if (binding.ItemTemplate != null)
                    builder.AddContent(34, binding.ItemTemplate(item));
                else
                {
                    TelerikButtonBase.BuildIcon(builder, FieldAccessor.Get(item, binding.IconField));
                    builder.AddContent(35, FieldAccessor.Text(FieldAccessor.GetOrSelf(item, binding.TextField)));
                }
                builder.CloseElement();
                if (expanded && children.Count > 0)
                    BuildLevel(builder, children, level + 1);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private async Task ToggleAsync(object item, bool expand)
        {
            var expanded = ExpandedItems?.ToList() ?? new List<object>();
            if (expand)
                expanded.Add(item);
            else
                expanded.Remove(item);
            ExpandedItems = expanded;
            await OnExpand.InvokeAsync(new TreeViewExpandEventArgs { Item = item, Expanded = expand });
            await ExpandedItemsChanged.InvokeAsync(expanded);
        }

        private async Task ClickAsync(object item, MouseEventArgs e)
        {
            await OnItemClick.InvokeAsync(new TreeViewItemClickEventArgs { Item = item, EventArgs = e });
            if (SelectionMode == TreeViewSelectionMode.None)
                return;
            var selected = SelectedItems?.ToList() ?? new List<object>();
            if (SelectionMode == TreeViewSelectionMode.Multiple && (e.CtrlKey || e.MetaKey))
            {
                if (!selected.Remove(item))
                    selected.Add(item);
            }
            else
                selected = new List<object> { item };
            SelectedItems = selected;
            await SelectedItemsChanged.InvokeAsync(selected);
        }

        /// <summary>Hands a drop on this tree (on an item, or on its empty space when destination is null) to the tree the drag began in.</summary>
        private async Task DropAsync(object destination, DragEventArgs e)
        {
            var drag = Drag;
            var source = drag.Source;
            var item = drag.Item;
            drag.Source = null;
            drag.Item = null;
            if (source == null || source == this && Equals(item, destination))
                return;
            var position = destination == null ? TreeViewDropPosition.Over : e.OffsetY < 5 ? TreeViewDropPosition.Before : e.OffsetY > 15 ? TreeViewDropPosition.After : TreeViewDropPosition.Over;
            await source.OnDrop.InvokeAsync(new TreeViewDropEventArgs { Item = item, DestinationItem = destination, DestinationTreeView = this, DropPosition = position });
        }
    }
}
