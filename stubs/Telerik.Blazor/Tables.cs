// Stand-in for Telerik UI for Blazor: Grid and TreeList as plain HTML tables that show Data's rows and sort, page, select, expand and drag them.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.DataSource;

namespace Telerik.Blazor.Components
{
    public class GridRowClickEventArgs : EventArgs
    {
        public object Item { get; set; }
        public EventArgs EventArgs { get; set; }
    }

    public class TreeListRowClickEventArgs : GridRowClickEventArgs
    {
    }

    public class TreeListRowRenderEventArgs : EventArgs
    {
        public object Item { get; set; }
        /// <summary>The row's class; a handler may extend it.</summary>
        public string Class { get; set; }
    }

    public class TreeListRowDropEventArgs<TItem> : EventArgs
    {
        public TItem Item { get; set; }
        public IEnumerable<TItem> Items { get; set; }
        public TItem DestinationItem { get; set; }
        public TreeListRowDropPosition DropPosition { get; set; }
    }

    /// <summary>The sort, page, expansion and selection of a tree list that OnStateInit and SetStateAsync set.</summary>
    public class TreeListState<TItem>
    {
        public ICollection<SortDescriptor> SortDescriptors { get; set; } = new List<SortDescriptor>();
        public ICollection<TItem> ExpandedItems { get; set; }
        public ICollection<TItem> SelectedItems { get; set; }
        public int? Page { get; set; }
    }

    public class TreeListStateEventArgs<TItem> : EventArgs
    {
        public TreeListState<TItem> TreeListState { get; set; }
        /// <summary>The name of the state property that changed (for example "SortDescriptors").</summary>
        public string PropertyName { get; set; }
    }

    /// <summary>What Grid and TreeList share: columns, sort, paging, selection and row events.</summary>
    public abstract class TableBase<TItem> : TelerikComponentBase, IColumnHost, ColumnHostNotify, ISelectionHost
    {
        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public bool Pageable { get; set; }
        [Parameter] public int PageSize { get; set; } = 10;
        [Parameter] public int Page { get; set; } = 1;
        [Parameter] public bool Sortable { get; set; }
        [Parameter] public SortMode SortMode { get; set; }
        /// <summary>
        /// Resizable, Reorderable, Groupable and Scrollable are accepted but never read in this
        /// stub. It draws no column resize handles, no column dragging, no group panel and no
        /// scroll container, while in Telerik each of these turns its feature on.
        /// </summary>
        [Parameter] public bool Resizable { get; set; }
        [Parameter] public bool Reorderable { get; set; }
        [Parameter] public bool Groupable { get; set; }
        [Parameter] public bool Scrollable { get; set; }
        /// <summary>
        /// This stub never reads FilterMenuType, or the FilterMode of either table, so it draws no
        /// filter row or filter menu and filters no rows. In Telerik these settings add filtering
        /// controls to the column headers.
        /// </summary>
        [Parameter] public FilterMenuType FilterMenuType { get; set; }
        [Parameter] public IEnumerable<TItem> SelectedItems { get; set; }
        [Parameter] public EventCallback<IEnumerable<TItem>> SelectedItemsChanged { get; set; }
        [Parameter] public RenderFragment NoDataTemplate { get; set; }
        [Parameter] public RenderFragment<TItem> DetailTemplate { get; set; }
        [Parameter] public Action<TreeListRowRenderEventArgs> OnRowRender { get; set; }

        private readonly List<ColumnBase> _columns = new();
        protected IReadOnlyList<ColumnBase> Columns => _columns;
        protected List<SortDescriptor> Sorts { get; } = new();
        private readonly HashSet<object> _detailsOpen = new();

        protected abstract bool MultipleSelection { get; }
        protected abstract bool SelectionEnabled { get; }
        protected abstract string CssClass { get; }
        protected abstract RenderFragment ColumnsFragment { get; }

        /// <summary>The rows to show, each with its depth in the tree.</summary>
        protected abstract IEnumerable<(TItem Item, int Depth)> VisibleRows();

        protected virtual void BuildToolBar(RenderTreeBuilder builder) { }
        protected virtual void BuildExpander(RenderTreeBuilder builder, TItem item, int depth) { }
        protected virtual void AddRowDragAttributes(RenderTreeBuilder builder, TItem item) { }
        protected virtual Task OnRowClickAsync(TItem item, MouseEventArgs e) => Task.CompletedTask;
        protected virtual Task OnRowDoubleClickAsync(TItem item, MouseEventArgs e) => Task.CompletedTask;
        protected virtual Task OnSortChangedAsync() => Task.CompletedTask;

        public void AddColumn(ColumnBase column)
        {
            if (_columns.Contains(column))
                return;
            _columns.Add(column);
            StateHasChanged();
        }

        public void RemoveColumn(ColumnBase column)
        {
            if (_columns.Remove(column))
                StateHasChanged();
        }

        public void ColumnChanged() => StateHasChanged();

        /// <summary>Draws the table again from Data (after the caller changed it in place).</summary>
        public void Rebind() => StateHasChanged();

        public bool IsSelected(object item) => SelectedItems?.Any(s => Equals(s, item)) == true;

        public async Task ToggleSelectionAsync(object item, bool additive)
        {
            if (!SelectionEnabled || item is not TItem row)
                return;
            var selected = SelectedItems?.ToList() ?? new List<TItem>();
            if (MultipleSelection && additive)
            {
                if (!selected.Remove(row))
                    selected.Add(row);
            }
            else
                selected = new List<TItem> { row };
            SelectedItems = selected;
            await SelectedItemsChanged.InvokeAsync(selected);
        }

        protected IEnumerable<TItem> Sort(IEnumerable<TItem> items)
        {
            IOrderedEnumerable<TItem> ordered = null;
            foreach (var sort in Sorts)
            {
                Func<TItem, object> key = i => FieldAccessor.Get(i, sort.Member);
                var descending = sort.SortDirection == ListSortDirection.Descending;
                ordered = ordered == null
                    ? descending ? items.OrderByDescending(key, ValueComparer.Instance) : items.OrderBy(key, ValueComparer.Instance)
                    : descending ? ordered.ThenByDescending(key, ValueComparer.Instance) : ordered.ThenBy(key, ValueComparer.Instance);
            }
            return ordered ?? items;
        }

        private async Task SortByAsync(ColumnBase column)
        {
            if (!Sortable || !column.Sortable || string.IsNullOrEmpty(column.Field))
                return;
            var current = Sorts.FirstOrDefault(s => s.Member == column.Field);
            if (SortMode == SortMode.Single)
                Sorts.RemoveAll(s => s != current);
            if (current == null)
                Sorts.Add(new SortDescriptor { Member = column.Field, SortDirection = ListSortDirection.Ascending });
            else if (current.SortDirection == ListSortDirection.Ascending)
                current.SortDirection = ListSortDirection.Descending;
            else
                Sorts.Remove(current);
            await OnSortChangedAsync();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var columns = _columns.Where(c => c.IsVisible).ToList();
            var rows = VisibleRows().ToList();
            var pages = Pageable && PageSize > 0 ? Math.Max(1, (rows.Count + PageSize - 1) / PageSize) : 1;
            Page = Math.Clamp(Page, 1, pages);
            if (Pageable && PageSize > 0)
                rows = rows.Skip((Page - 1) * PageSize).Take(PageSize).ToList();

            builder.OpenElement(0, "div");
            AddRootAttributes(builder, CssClass, Height != null ? "overflow:auto;" : null);
            BuildToolBar(builder);
            builder.OpenComponent<CascadingValue<IColumnHost>>(1);
            builder.AddComponentParameter(2, "Value", this);
            builder.AddComponentParameter(3, "IsFixed", true);
            builder.AddComponentParameter(4, "ChildContent", ColumnsFragment);
            builder.CloseComponent();

            builder.OpenElement(5, "table");
            builder.AddAttribute(6, "class", "k-table");
            builder.AddAttribute(7, "style", "width:100%;border-collapse:collapse;");
            builder.OpenElement(8, "thead");
            builder.OpenElement(9, "tr");
            if (DetailTemplate != null)
                builder.AddMarkupContent(10, "<th></th>");
            foreach (var column in columns)
            {
                var sort = Sorts.FirstOrDefault(s => s.Member == column.Field);
                builder.OpenElement(11, "th");
                builder.AddAttribute(12, "class", Css("k-header", column.HeaderClass));
                builder.AddAttribute(13, "style", Css(column.Width == null ? null : "width:" + column.Width + ";", "text-align:left;", Sortable && column.Sortable ? "cursor:pointer;" : null));
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortByAsync(column)));
                column.BuildHeader(builder);
                if (sort != null)
                    builder.AddContent(15, sort.SortDirection == ListSortDirection.Ascending ? " \u25B2" : " \u25BC");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "tbody");
            if (rows.Count == 0)
            {
                builder.OpenElement(17, "tr");
                builder.OpenElement(18, "td");
                builder.AddAttribute(19, "colspan", Math.Max(1, columns.Count + (DetailTemplate != null ? 1 : 0)));
                builder.AddContent(20, NoDataTemplate ?? (b => b.AddContent(0, "No records available.")));
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var (item, depth) in rows)
                BuildRow(builder, columns, item, depth);
            builder.CloseElement();
            builder.CloseElement();
            // This stub draws the pager only when there are two or more pages. Telerik shows the
            // pager whenever Pageable is set, even when all rows fit on one page.
            if (pages > 1)
                Pager.Build(builder, this, Page, pages, p => Page = p);
            builder.CloseElement();
        }

        private void BuildRow(RenderTreeBuilder builder, List<ColumnBase> columns, TItem item, int depth)
        {
            var render = new TreeListRowRenderEventArgs { Item = item, Class = IsSelected(item) ? "k-selected" : "" };
            OnRowRender?.Invoke(render);
            builder.OpenElement(30, "tr");
            builder.AddAttribute(31, "class", Css("k-master-row", render.Class));
            if (IsSelected(item))
                builder.AddAttribute(32, "style", "background:#dbe9ff;");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RowClickAsync(item, e)));
            builder.AddAttribute(34, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnRowDoubleClickAsync(item, e)));
            AddRowDragAttributes(builder, item);
            if (DetailTemplate != null)
            {
                builder.OpenElement(35, "td");
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "type", "button");
                builder.AddAttribute(38, "class", "k-hierarchy-cell");
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (!_detailsOpen.Remove(item)) _detailsOpen.Add(item); }));
                builder.AddEventStopPropagationAttribute(40, "onclick", true);
                builder.AddContent(41, _detailsOpen.Contains(item) ? "\u2212" : "+");
                builder.CloseElement();
                builder.CloseElement();
            }
            var expanderColumn = columns.FirstOrDefault(c => c is TreeListColumn { Expandable: true }) ?? columns.FirstOrDefault(c => c is TreeListColumn);
            foreach (var column in columns)
            {
                builder.OpenElement(42, "td");
                builder.AddAttribute(43, "class", column.Class);
                builder.AddAttribute(44, "style", column.CellStyle);
                if (column == expanderColumn)
                    BuildExpander(builder, item, depth);
                column.BuildCell(builder, item);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (DetailTemplate != null && _detailsOpen.Contains(item))
            {
                builder.OpenElement(45, "tr");
                builder.AddAttribute(46, "class", "k-detail-row");
                builder.OpenElement(47, "td");
                builder.AddAttribute(48, "colspan", columns.Count + 1);
                builder.AddContent(49, DetailTemplate(item));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private async Task RowClickAsync(TItem item, MouseEventArgs e)
        {
            // With multiple selection, this stub passes additive as true on every click, so a
            // plain click toggles the row in or out of the selection. In Telerik a plain click
            // selects only that row, and Ctrl or Shift is needed to add rows.
            await ToggleSelectionAsync(item, e.CtrlKey || e.MetaKey || MultipleSelection);
            await OnRowClickAsync(item, e);
        }
    }

    /// <summary>Orders field values of any kind: nulls first, then by IComparable, else by text.</summary>
    internal sealed class ValueComparer : IComparer<object>
    {
        public static readonly ValueComparer Instance = new();

        public int Compare(object x, object y)
        {
            if (x == null || y == null)
                return x == null ? y == null ? 0 : -1 : 1;
            if (x.GetType() == y.GetType() && x is IComparable c)
                return c.CompareTo(y);
            return string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    public class TelerikGrid<TItem> : TableBase<TItem>
    {
        [Parameter] public RenderFragment GridColumns { get; set; }
        [Parameter] public RenderFragment GridToolBar { get; set; }
        [Parameter] public GridFilterMode FilterMode { get; set; }
        [Parameter] public GridSelectionMode SelectionMode { get; set; }
        [Parameter] public EventCallback<GridRowClickEventArgs> OnRowClick { get; set; }
        [Parameter] public EventCallback<GridRowClickEventArgs> OnRowDoubleClick { get; set; }

        protected override bool MultipleSelection => SelectionMode == GridSelectionMode.Multiple;
        protected override bool SelectionEnabled => SelectionMode != GridSelectionMode.None;
        protected override string CssClass => "k-grid";
        protected override RenderFragment ColumnsFragment => GridColumns;

        protected override IEnumerable<(TItem, int)> VisibleRows() => Sort(Data ?? Enumerable.Empty<TItem>()).Select(i => (i, 0));

        protected override void BuildToolBar(RenderTreeBuilder builder) => builder.AddContent(0, GridToolBar);

        protected override Task OnRowClickAsync(TItem item, MouseEventArgs e) =>
            OnRowClick.InvokeAsync(new GridRowClickEventArgs { Item = item, EventArgs = e });

        protected override Task OnRowDoubleClickAsync(TItem item, MouseEventArgs e) =>
            OnRowDoubleClick.InvokeAsync(new GridRowClickEventArgs { Item = item, EventArgs = e });
    }

    /// <summary>
    /// A tree of rows: children come from ItemsField (hierarchical data) or from ParentIdField and IdField (flat data);
    /// HasChildrenField marks rows that have children. The expandable column carries the toggle.
    /// </summary>
    public class TelerikTreeList<TItem> : TableBase<TItem>
    {
        [Parameter] public RenderFragment TreeListColumns { get; set; }
        [Parameter] public RenderFragment TreeListToolBar { get; set; }
        [Parameter] public RenderFragment TreeListToolBarTemplate { get; set; }
        [Parameter] public RenderFragment TreeListSettings { get; set; }
        [Parameter] public string IdField { get; set; } = "Id";
        [Parameter] public string ParentIdField { get; set; }
        [Parameter] public string ItemsField { get; set; } = "Items";
        [Parameter] public string ItemsKeyField { get; set; }
        [Parameter] public string HasChildrenField { get; set; } = "HasChildren";
        [Parameter] public string ItemHasChildrenField { get; set; }
        [Parameter] public TreeListSelectionMode SelectionMode { get; set; }
        [Parameter] public TreeListFilterMode FilterMode { get; set; }
        /// <summary>
        /// This stub never reads EditMode or OnUpdate, so no row or cell enters edit mode and
        /// OnUpdate never fires. Telerik edits inline, in cells or in a popup, as EditMode chooses,
        /// and raises OnUpdate when an edit is saved.
        /// </summary>
        [Parameter] public TreeListEditMode EditMode { get; set; }
        [Parameter] public bool RowDraggable { get; set; }
        [Parameter] public EventCallback<TreeListRowClickEventArgs> OnRowClick { get; set; }
        [Parameter] public EventCallback<TreeListRowClickEventArgs> OnRowDoubleClick { get; set; }
        [Parameter] public EventCallback<TreeListRowDropEventArgs<TItem>> OnRowDrop { get; set; }
        [Parameter] public EventCallback<TreeListCommandEventArgs> OnUpdate { get; set; }
        [Parameter] public EventCallback<TreeListStateEventArgs<TItem>> OnStateInit { get; set; }
        [Parameter] public EventCallback<TreeListStateEventArgs<TItem>> OnStateChanged { get; set; }

        private readonly HashSet<TItem> _expanded = new();
        private string _search;
        private TItem _dragged;
        private bool _dragging;

        protected override bool MultipleSelection => SelectionMode == TreeListSelectionMode.Multiple;
        protected override bool SelectionEnabled => SelectionMode != TreeListSelectionMode.None;
        protected override string CssClass => "k-treelist k-grid";
        protected override RenderFragment ColumnsFragment => TreeListColumns;

        protected override async Task OnInitializedAsync()
        {
            var args = new TreeListStateEventArgs<TItem> { TreeListState = GetState() };
            await OnStateInit.InvokeAsync(args);
            ApplyState(args.TreeListState);
        }

        public TreeListState<TItem> GetState() => new()
        {
            SortDescriptors = Sorts.Select(s => new SortDescriptor { Member = s.Member, SortDirection = s.SortDirection }).ToList(),
            ExpandedItems = _expanded.ToList(),
            SelectedItems = SelectedItems?.ToList() ?? new List<TItem>(),
            Page = Page
        };

        /// <summary>Sets sort, expansion, selection and page; null parts reset to none.</summary>
        public Task SetStateAsync(TreeListState<TItem> state)
        {
            ApplyState(state ?? new TreeListState<TItem>());
            StateHasChanged();
            return Task.CompletedTask;
        }

        private void ApplyState(TreeListState<TItem> state)
        {
            if (state == null)
                return;
            Sorts.Clear();
            Sorts.AddRange(state.SortDescriptors ?? Enumerable.Empty<SortDescriptor>());
            _expanded.Clear();
            foreach (var item in state.ExpandedItems ?? Enumerable.Empty<TItem>())
                _expanded.Add(item);
            if (state.SelectedItems != null)
                SelectedItems = state.SelectedItems.ToList();
            Page = state.Page ?? 1;
        }

        /// <summary>
        /// This stub raises OnStateChanged only after a sort. Expanding, paging and selecting
        /// change the state without raising it, while Telerik raises it for those changes too.
        /// </summary>
        protected override Task OnSortChangedAsync() =>
            OnStateChanged.InvokeAsync(new TreeListStateEventArgs<TItem> { TreeListState = GetState(), PropertyName = nameof(TreeListState<TItem>.SortDescriptors) });

        private bool Flat => !string.IsNullOrEmpty(ParentIdField);

        private IEnumerable<TItem> Children(TItem item) =>
            Flat
                ? (Data ?? Enumerable.Empty<TItem>()).Where(d => Equals(FieldAccessor.Get(d, ParentIdField), FieldAccessor.Get(item, IdField)))
                : FieldAccessor.Children(item, ItemsField).OfType<TItem>();

        private bool HasChildren(TItem item)
        {
            var field = ItemHasChildrenField ?? HasChildrenField;
            return FieldAccessor.Has(item, field) ? FieldAccessor.IsTrue(item, field) : Children(item).Any();
        }

        protected override IEnumerable<(TItem, int)> VisibleRows()
        {
            var data = Data ?? Enumerable.Empty<TItem>();
            var roots = Flat
                ? data.Where(d => FieldAccessor.Get(d, ParentIdField) == null || !data.Any(p => Equals(FieldAccessor.Get(p, IdField), FieldAccessor.Get(d, ParentIdField))))
                : data;
            return Walk(roots, 0);
        }

        private IEnumerable<(TItem, int)> Walk(IEnumerable<TItem> items, int depth)
        {
            foreach (var item in Sort(items))
            {
                if (!string.IsNullOrEmpty(_search) && !SubtreeMatches(item))
                    continue;
                yield return (item, depth);
                if (_expanded.Contains(item) || !string.IsNullOrEmpty(_search))
                    foreach (var child in Walk(Children(item), depth + 1))
                        yield return child;
            }
        }

        /// <summary>Shows only rows whose column text holds the term, with their ancestors.</summary>
        internal void Search(string term)
        {
            _search = term;
            StateHasChanged();
        }

        private bool SubtreeMatches(TItem item) =>
            Columns.Any(c => !string.IsNullOrEmpty(c.Field) && FieldAccessor.Text(FieldAccessor.Get(item, c.Field)).Contains(_search, StringComparison.CurrentCultureIgnoreCase))
            || Children(item).Any(SubtreeMatches);

        protected override void BuildToolBar(RenderTreeBuilder builder)
        {
            builder.AddContent(0, TreeListSettings);
            if (TreeListToolBar == null && TreeListToolBarTemplate == null)
                return;
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "k-toolbar k-grid-toolbar");
            builder.OpenComponent<CascadingValue<Action<string>>>(3);
            builder.AddComponentParameter(4, "Value", (Action<string>)Search);
            builder.AddComponentParameter(5, "IsFixed", true);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(0, TreeListToolBar);
                b.AddContent(1, TreeListToolBarTemplate);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        protected override void BuildExpander(RenderTreeBuilder builder, TItem item, int depth)
        {
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "style", $"display:inline-block;width:{depth * 16 + 18}px;text-align:right;");
            if (HasChildren(item))
            {
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "k-treelist-toggle");
                builder.AddAttribute(64, "style", "cursor:pointer;padding-right:4px;");
                builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (!_expanded.Remove(item)) _expanded.Add(item); }));
                builder.AddEventStopPropagationAttribute(66, "onclick", true);
                builder.AddContent(67, _expanded.Contains(item) ? "\u25BE" : "\u25B8");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        protected override void AddRowDragAttributes(RenderTreeBuilder builder, TItem item)
        {
            if (!RowDraggable)
                return;
            builder.AddAttribute(70, "draggable", "true");
            builder.AddAttribute(71, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragged = item; _dragging = true; }));
            builder.AddEventPreventDefaultAttribute(72, "ondragover", true);
            builder.AddAttribute(73, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => { }));
            builder.AddEventPreventDefaultAttribute(74, "ondrop", true);
            builder.AddAttribute(75, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, e => DropAsync(item, e)));
        }

        private async Task DropAsync(TItem destination, DragEventArgs e)
        {
            if (!_dragging || Equals(_dragged, destination))
                return;
            _dragging = false;
            var position = e.OffsetY < 7 ? TreeListRowDropPosition.Before : e.OffsetY > 17 ? TreeListRowDropPosition.After : TreeListRowDropPosition.Over;
            await OnRowDrop.InvokeAsync(new TreeListRowDropEventArgs<TItem> { Item = _dragged, Items = new[] { _dragged }, DestinationItem = destination, DropPosition = position });
        }

        protected override Task OnRowClickAsync(TItem item, MouseEventArgs e) =>
            OnRowClick.InvokeAsync(new TreeListRowClickEventArgs { Item = item, EventArgs = e });

        protected override Task OnRowDoubleClickAsync(TItem item, MouseEventArgs e) =>
            OnRowDoubleClick.InvokeAsync(new TreeListRowClickEventArgs { Item = item, EventArgs = e });
    }
}

namespace Telerik.Blazor.Components
{
    /// <summary>A text box in a tree list's toolbar that filters the rows to those holding the typed text.</summary>
    public class TreeListSearchBox : TelerikComponentBase
    {
        /// <summary>
        /// This stub never reads DebounceDelay, so Search runs on every input event. Telerik waits
        /// DebounceDelay milliseconds after typing stops before it filters.
        /// </summary>
        [Parameter] public int DebounceDelay { get; set; }
        [Parameter] public string Placeholder { get; set; } = "Search...";

        [CascadingParameter] public Action<string> Search { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "input");
            AddRootAttributes(builder, "k-searchbox");
            builder.AddAttribute(1, "type", "search");
            builder.AddAttribute(2, "placeholder", Placeholder);
            builder.AddAttribute(3, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Search?.Invoke(e.Value as string)));
            builder.CloseElement();
        }
    }
}
