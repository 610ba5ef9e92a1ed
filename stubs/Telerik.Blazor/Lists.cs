// Stand-in for Telerik UI for Blazor: drop-down list, combo box, multi-select, radio group, list view, breadcrumb and context menu over the callers' Data.
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Telerik.Blazor.Components
{
    /// <summary>Data with TextField and ValueField; an item without such a field stands for itself.</summary>
    public abstract class TelerikListInputBase<TItem, TValue> : TelerikInputBase<TValue>
    {
        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public string TextField { get; set; } = "Text";
        [Parameter] public string ValueField { get; set; } = "Value";
        [Parameter] public string GroupField { get; set; }
        /// <summary>
        /// No code here reads Filterable, FilterOperator, GroupField, PageSize or Virtual, so the
        /// list is never filtered, grouped, paged or virtualized, unlike Telerik, which does these
        /// when they are set.
        /// </summary>
        [Parameter] public bool Filterable { get; set; }
        [Parameter] public StringFilterOperator FilterOperator { get; set; }
        [Parameter] public bool ShowClearButton { get; set; }
        [Parameter] public bool ClearButton { get; set; }
        [Parameter] public bool AllowCustom { get; set; }
        [Parameter] public string DefaultText { get; set; }
        [Parameter] public bool AutoClose { get; set; } = true;
        [Parameter] public int PageSize { get; set; }
        [Parameter] public bool Virtual { get; set; }

        protected List<TItem> Items => Data?.ToList() ?? new List<TItem>();

        protected string ItemText(TItem item) => FieldAccessor.Text(FieldAccessor.GetOrSelf(item, TextField));

        protected TValue ItemValue(TItem item) =>
            FieldAccessor.TryConvert<TValue>(FieldAccessor.GetOrSelf(item, ValueField), out var value) ? value : default;

        protected bool IsValue(TItem item, TValue value) => EqualityComparer<TValue>.Default.Equals(ItemValue(item), value);

        /// <summary>Refreshes the list after the caller changed Data in place.</summary>
        public void Rebind() => StateHasChanged();

        public void Refresh() => StateHasChanged();
    }

    public class TelerikDropDownList<TItem, TValue> : TelerikListInputBase<TItem, TValue>
    {
        [Parameter] public RenderFragment DropDownListSettings { get; set; }
        [Parameter] public RenderFragment<TItem> ItemTemplate { get; set; }
        [Parameter] public RenderFragment<TItem> ValueTemplate { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var items = Items;
            builder.AddContent(0, DropDownListSettings);
            // The stub renders a native select element instead of Telerik's popup list, and it
            // never renders ItemTemplate or ValueTemplate, so each item shows only its TextField
            // text.
            builder.OpenElement(1, "select");
            AddRootAttributes(builder, "k-dropdownlist");
            AddInputAttributes(builder);
            builder.AddAttribute(2, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSelect(items, e)));
            var hint = DefaultText ?? Placeholder;
            var selected = items.FindIndex(i => IsValue(i, Value));
            if (hint != null || selected < 0)
            {
                builder.OpenElement(3, "option");
                builder.AddAttribute(4, "value", "");
                builder.AddAttribute(5, "selected", selected < 0);
                builder.AddContent(6, hint);
                builder.CloseElement();
            }
            for (var i = 0; i < items.Count; i++)
            {
                builder.OpenElement(7, "option");
                builder.AddAttribute(8, "value", i.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(9, "selected", i == selected);
                builder.AddContent(10, ItemText(items[i]));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private Task OnSelect(List<TItem> items, ChangeEventArgs e) =>
            int.TryParse(e.Value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0 && index < items.Count
                ? SetValueAsync(ItemValue(items[index]))
                : SetValueAsync(default);
    }

    /// <summary>A text input with the items as suggestions; typed text that names no item is kept when AllowCustom is set.</summary>
    public class TelerikComboBox<TItem, TValue> : TelerikListInputBase<TItem, TValue>
    {
        [Parameter] public RenderFragment ComboBoxSettings { get; set; }
        [Parameter] public RenderFragment<TItem> ItemTemplate { get; set; }
        [Parameter] public bool AutoFilter { get; set; }
        [Parameter] public bool FixedDropDownHeight { get; set; }
        [Parameter] public int OpenDelay { get; set; }
        [Parameter] public string Label { get; set; }

        private readonly string _listId = "k-combo-" + Guid.NewGuid().ToString("N");

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var items = Items;
            builder.AddContent(0, ComboBoxSettings);
            builder.OpenElement(1, "span");
            AddRootAttributes(builder, "k-combobox");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "text");
            builder.AddAttribute(4, "list", _listId);
            var current = items.FirstOrDefault(i => IsValue(i, Value));
            builder.AddAttribute(5, "value", current != null ? ItemText(current) : Value?.ToString());
            AddInputAttributes(builder);
            builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnText(items, e.Value as string)));
            builder.CloseElement();
            // Suggestions come from the browser's native datalist, which matches typed text in its
            // own way; Filterable, AutoFilter and ItemTemplate have no effect here, whereas
            // Telerik draws and filters its own popup.
            builder.OpenElement(7, "datalist");
            builder.AddAttribute(8, "id", _listId);
            foreach (var item in items)
            {
                builder.OpenElement(9, "option");
                builder.AddAttribute(10, "value", ItemText(item));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        private Task OnText(List<TItem> items, string text)
        {
            if (string.IsNullOrEmpty(text))
                return SetValueAsync(default);
            var match = items.FirstOrDefault(i => ItemText(i) == text);
            if (match != null)
                return SetValueAsync(ItemValue(match));
            return AllowCustom && FieldAccessor.TryConvert<TValue>(text, out var custom) ? SetValueAsync(custom) : Task.CompletedTask;
        }
    }

    /// <summary>A multiple-choice list bound to a List of values.</summary>
    public class TelerikMultiSelect<TItem, TValue> : TelerikComponentBase
    {
        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public List<TValue> Value { get; set; }
        [Parameter] public EventCallback<List<TValue>> ValueChanged { get; set; }
        [Parameter] public System.Linq.Expressions.Expression<Func<List<TValue>>> ValueExpression { get; set; }
        [Parameter] public EventCallback<object> OnChange { get; set; }
        [Parameter] public string TextField { get; set; } = "Text";
        [Parameter] public string ValueField { get; set; } = "Value";
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public bool AllowCustom { get; set; }
        [Parameter] public bool AutoClose { get; set; } = true;
        [Parameter] public bool Clearable { get; set; }
        [Parameter] public int? MaxAllowedTags { get; set; }
        [Parameter] public MultiSelectTagMode TagMode { get; set; }
        [Parameter] public bool Enabled { get; set; } = true;
        [Parameter] public RenderFragment<TItem> ItemTemplate { get; set; }

        private TValue ItemValue(TItem item) =>
            FieldAccessor.TryConvert<TValue>(FieldAccessor.GetOrSelf(item, ValueField), out var value) ? value : default;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var items = Data?.ToList() ?? new List<TItem>();
            // The stub renders a native multiple select rather than Telerik's tag box. TagMode,
            // MaxAllowedTags, AllowCustom, Clearable and ItemTemplate are never read, so no tags,
            // custom values or clear button appear.
            builder.OpenElement(0, "select");
            AddRootAttributes(builder, "k-multiselect");
            builder.AddAttribute(1, "multiple", true);
            builder.AddAttribute(2, "disabled", !Enabled);
            builder.AddAttribute(3, "title", Placeholder);
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSelect(items, e)));
            for (var i = 0; i < items.Count; i++)
            {
                builder.OpenElement(5, "option");
                builder.AddAttribute(6, "value", i.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(7, "selected", Value?.Contains(ItemValue(items[i])) == true);
                builder.AddContent(8, FieldAccessor.Text(FieldAccessor.GetOrSelf(items[i], TextField)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private async Task OnSelect(List<TItem> items, ChangeEventArgs e)
        {
            var chosen = (e.Value as IEnumerable<string> ?? Array.Empty<string>())
                .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : -1)
                .Where(i => i >= 0 && i < items.Count)
                .Select(i => ItemValue(items[i]))
                .ToList();
            Value = chosen;
            await ValueChanged.InvokeAsync(chosen);
            await OnChange.InvokeAsync(chosen);
        }
    }

    /// <summary>Radio buttons, one per item.</summary>
    public class TelerikRadioGroup<TItem, TValue> : TelerikListInputBase<TItem, TValue>
    {
        [Parameter] public RadioGroupLayout Layout { get; set; }

        private readonly string _name = "k-radio-" + Guid.NewGuid().ToString("N");

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "ul");
            AddRootAttributes(builder, "k-radio-list", Layout == RadioGroupLayout.Horizontal ? "display:flex;gap:1em;list-style:none;padding:0;" : "list-style:none;padding:0;");
            foreach (var item in Items)
            {
                var value = ItemValue(item);
                builder.OpenElement(1, "li");
                builder.OpenElement(2, "label");
                builder.OpenElement(3, "input");
                builder.AddAttribute(4, "type", "radio");
                builder.AddAttribute(5, "name", _name);
                builder.AddAttribute(6, "checked", IsValue(item, Value));
                builder.AddAttribute(7, "disabled", !Enabled);
                builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetValueAsync(value)));
                builder.CloseElement();
                builder.AddContent(9, ItemText(item));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>Renders Template once per item of Data, under HeaderTemplate, a page at a time when Pageable.</summary>
    public class TelerikListView<TItem> : TelerikComponentBase
    {
        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public RenderFragment<TItem> Template { get; set; }
        [Parameter] public RenderFragment HeaderTemplate { get; set; }
        [Parameter] public bool Pageable { get; set; }
        [Parameter] public int PageSize { get; set; } = 10;
        [Parameter] public int Page { get; set; } = 1;

        public void Rebind() => StateHasChanged();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var items = Data?.ToList() ?? new List<TItem>();
            var pages = Pageable && PageSize > 0 ? Math.Max(1, (items.Count + PageSize - 1) / PageSize) : 1;
            // The stub clamps Page and later sets it itself from the pager, but it raises no
            // event. Telerik's ListView raises PageChanged, so a caller that binds Page two-way is
            // not told of page changes here.
            Page = Math.Clamp(Page, 1, pages);
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-listview");
            builder.AddContent(1, HeaderTemplate);
            foreach (var item in Pageable && PageSize > 0 ? items.Skip((Page - 1) * PageSize).Take(PageSize) : items)
                builder.AddContent(2, Template?.Invoke(item));
            if (pages > 1)
                Pager.Build(builder, this, Page, pages, p => Page = p);
            builder.CloseElement();
        }
    }

    /// <summary>Previous / next buttons under a paged list, grid or tree list.</summary>
    internal static class Pager
    {
        public static void Build(RenderTreeBuilder builder, object receiver, int page, int pages, Action<int> go)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "k-pager");
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "type", "button");
            builder.AddAttribute(104, "disabled", page <= 1);
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(receiver, () => go(page - 1)));
            builder.AddContent(106, "\u2039");
            builder.CloseElement();
            builder.OpenElement(107, "span");
            builder.AddContent(108, $" {page} / {pages} ");
            builder.CloseElement();
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "type", "button");
            builder.AddAttribute(111, "disabled", page >= pages);
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(receiver, () => go(page + 1)));
            builder.AddContent(113, "\u203A");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class BreadcrumbItemClickEventArgs : EventArgs
    {
        public object Item { get; set; }
        public bool IsCancelled { get; set; }
    }

    /// <summary>The items as a row of links; a click raises OnItemClick with the item.</summary>
    public class TelerikBreadcrumb<TItem> : TelerikComponentBase
    {
        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public string TextField { get; set; } = "Text";
        [Parameter] public string IconField { get; set; } = "Icon";
        [Parameter] public BreadcrumbCollapseMode CollapseMode { get; set; }
        [Parameter] public EventCallback<BreadcrumbItemClickEventArgs> OnItemClick { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "nav");
            AddRootAttributes(builder, "k-breadcrumb");
            var first = true;
            foreach (var item in Data ?? Enumerable.Empty<TItem>())
            {
                if (!first)
                    builder.AddContent(1, " / ");
                first = false;
                builder.OpenElement(2, "a");
                builder.AddAttribute(3, "class", "k-breadcrumb-link");
                // Each link points nowhere, and the stub has no URL field and never navigates. A
                // handler that sets IsCancelled therefore changes nothing, and CollapseMode is
                // never read.
                builder.AddAttribute(4, "href", "javascript:void(0)");
                builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnItemClick.InvokeAsync(new BreadcrumbItemClickEventArgs { Item = item })));
                TelerikButtonBase.BuildIcon(builder, FieldAccessor.Get(item, IconField));
                builder.AddContent(8, FieldAccessor.Text(FieldAccessor.GetOrSelf(item, TextField)));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// A menu of Data shown at a point by ShowAsync(x, y) and closed by HideAsync, a click on an item (OnClick / OnItemClick
    /// with the item), Escape or a press outside it (so before another menu opens). It opens itself at the pointer on a right-click
    /// of an element that matches Selector (wwwroot/contextMenu.js), unless a handler of the page took that right-click; the callers
    /// open it from their own handlers too.
    /// </summary>
    public class TelerikContextMenu<TItem> : TelerikComponentBase, IAsyncDisposable
    {
        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public string Selector { get; set; }
        [Parameter] public string TextField { get; set; } = "Text";
        [Parameter] public string IconField { get; set; } = "Icon";
        [Parameter] public string SeparatorField { get; set; } = "Separator";
        [Parameter] public string DisabledField { get; set; } = "Disabled";
        [Parameter] public string ItemsField { get; set; } = "Items";
        [Parameter] public EventCallback<TItem> OnClick { get; set; }
        [Parameter] public EventCallback<TItem> OnItemClick { get; set; }
        [Parameter] public RenderFragment<IEnumerable<TItem>> Template { get; set; }
        [Parameter] public RenderFragment<TItem> ItemTemplate { get; set; }

        [Inject] private IJSRuntime JS { get; set; }

        private bool _shown;
        private double _x, _y;
        private DotNetObjectReference<TelerikContextMenu<TItem>> _self;
        private IJSObjectReference _listener;
        private readonly string _menuId = Guid.NewGuid().ToString("N");

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender)
                return;
            var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Telerik.Blazor/contextMenu.js");
            _listener = await module.InvokeAsync<IJSObjectReference>("listen", Selector, _menuId, _self = DotNetObjectReference.Create(this));
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (_listener != null)
                    await _listener.InvokeVoidAsync("dispose");
            }
            catch (JSDisconnectedException)
            {
            }
            _self?.Dispose();
        }

        [JSInvokable]
        public Task ShowAsync(double x, double y)
        {
            _x = x;
            _y = y;
            _shown = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        [JSInvokable]
        public Task HideAsync()
        {
            _shown = false;
            StateHasChanged();
            return Task.CompletedTask;
        }

        public void Refresh() => StateHasChanged();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!_shown)
                return;
            builder.OpenElement(0, "div");
            AddRootAttributes(builder, "k-context-menu k-popup",
                FormattableString.Invariant($"position:fixed;left:{_x}px;top:{_y}px;z-index:10000;background:white;border:1px solid #ccc;"));
            builder.AddAttribute(904, "data-context-menu", _menuId);
            var items = Data?.ToList() ?? new List<TItem>();
            if (Template != null)
                builder.AddContent(1, Template(items));
            else
                BuildItems(builder, items.Cast<object>());
            builder.CloseElement();
        }

        private void BuildItems(RenderTreeBuilder builder, IEnumerable<object> items)
        {
            builder.OpenElement(2, "ul");
            builder.AddAttribute(3, "class", "k-menu-group");
            builder.AddAttribute(4, "style", "list-style:none;margin:0;padding:0;");
            foreach (var entry in items)
            {
                var item = (TItem)entry;
                if (FieldAccessor.IsTrue(item, SeparatorField))
                {
                    builder.OpenElement(5, "li");
                    builder.AddAttribute(6, "class", "k-separator");
                    builder.AddMarkupContent(7, "<hr/>");
                    builder.CloseElement();
                    continue;
                }
                var disabled = FieldAccessor.IsTrue(item, DisabledField);
                builder.OpenElement(8, "li");
                builder.AddAttribute(9, "class", Css("k-menu-item", disabled ? "k-disabled" : null));
                builder.AddAttribute(10, "style", disabled ? "padding:2px 8px;opacity:.5;" : "padding:2px 8px;cursor:pointer;");
                if (!disabled)
                    builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickAsync(item)));
                if (ItemTemplate != null)
                    builder.AddContent(12, ItemTemplate(item));
                else
                {
                    TelerikButtonBase.BuildIcon(builder, FieldAccessor.Get(item, IconField));
                    builder.AddContent(13, FieldAccessor.Text(FieldAccessor.GetOrSelf(item, TextField)));
                }
                // Child items are always rendered as a nested, open list inside their parent,
                // unlike Telerik, which shows them in a flyout submenu. Clicking a parent here
                // only returns early in ClickAsync.
                var children = FieldAccessor.Children(item, ItemsField).ToList();
                if (children.Count > 0)
                    BuildItems(builder, children);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private async Task ClickAsync(TItem item)
        {
            if (FieldAccessor.Children(item, ItemsField).Any())
                return;
            _shown = false;
            await OnClick.InvokeAsync(item);
            await OnItemClick.InvokeAsync(item);
        }
    }
}
