using Microsoft.AspNetCore.Components;

namespace ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;

public partial class SearchableTree
{
    [Parameter]
    public List<SelectionViewModel> Items { get; set; }

    [Parameter]
    public bool IsSearchable { get; set; }

    /// <summary>
    /// Paths (ids from the root, joined by "/") of the items to show as selected.
    /// </summary>
    [Parameter]
    public List<string> SelectedPaths { get; set; }

    [Parameter]
    public TreeSelectionModeEnum SelectionMode { get; set; }

    [Parameter]
    public EventCallback<List<SelectionViewModel>> OnSelectionChange { get; set; }

    /// <summary>
    /// Called with a virtual item when it is first expanded; the handler fills its Children.
    /// </summary>
    [Parameter]
    public Action<SelectionViewModel> OnLoadVirtualItems { get; set; }

    /// <summary>
    /// Called on search when given; the handler puts the matching items in Results.
    /// </summary>
    [Parameter]
    public Action<VirtualSearchEventArgs> OnLoadVirtualSearch { get; set; }

    [Parameter]
    public string Height { get; set; }

    /// <summary>
    /// With multiple selection, checking an item checks its loaded children too, and an item with
    /// some children checked is marked as partly selected.
    /// </summary>
    [Parameter]
    public bool IsIndeterminate { get; set; }

    [Parameter]
    public string Class { get; set; }

    private string _searchText = string.Empty;
    private List<SelectionViewModel> _searchResults;

    private IEnumerable<SelectionViewModel> ShownRoots => _searchResults ?? Items ?? new List<SelectionViewModel>();

    protected override void OnParametersSet()
    {
        if (SelectedPaths != null && Items != null)
        {
            foreach (var item in Flatten(Items).Where(x => SelectedPaths.Contains(x.Path)))
            {
                item.IsSelected = true;
                item.EnsureVisible();
            }
        }
        base.OnParametersSet();
    }

    private static IEnumerable<SelectionViewModel> Flatten(IEnumerable<SelectionViewModel> items)
    {
        foreach (var item in items)
        {
            yield return item;
            if (item.Children != null)
                foreach (var child in Flatten(item.Children))
                    yield return child;
        }
    }

    private bool Searching => !string.IsNullOrEmpty(_searchText) && _searchResults == null;

    private bool Matches(SelectionViewModel item) =>
        (item.DisplayName ?? string.Empty).Contains(_searchText, StringComparison.OrdinalIgnoreCase)
        || (item.Children?.Any(Matches) ?? false);

    private bool IsShown(SelectionViewModel item) => item.IsVisible && (!Searching || Matches(item));

    /// <summary>
    /// While a search filters the tree, the items leading to a match are shown open.
    /// </summary>
    private bool IsExpanded(SelectionViewModel item) => item.IsExpanded || (Searching && (item.Children?.Any(Matches) ?? false));

    private bool IsPartlySelected(SelectionViewModel item) =>
        IsIndeterminate && !item.IsSelected && item.Children != null && Flatten(item.Children).Any(x => x.IsSelected);

    private void ToggleExpand(SelectionViewModel item)
    {
        if (item.NeedsLoading)
            OnLoadVirtualItems?.Invoke(item);
        item.IsExpanded = !item.IsExpanded;
    }

    private void OnSearchInput(ChangeEventArgs e)
    {
        _searchText = e.Value?.ToString() ?? string.Empty;
        _searchResults = null;
        if (OnLoadVirtualSearch != null && !string.IsNullOrEmpty(_searchText))
        {
            var args = new VirtualSearchEventArgs(_searchText);
            OnLoadVirtualSearch(args);
            _searchResults = args.Results;
        }
    }

    private async Task OnClickItem(SelectionViewModel item)
    {
        if (!item.IsSelectable || SelectionMode == TreeSelectionModeEnum.None)
        {
            ToggleExpand(item);
            return;
        }

        if (SelectionMode == TreeSelectionModeEnum.Multiple)
        {
            await OnCheck(item, !item.IsSelected);
            return;
        }

        foreach (var other in Flatten(Items ?? new()).Concat(_searchResults ?? new()))
            other.IsSelected = false;
        item.IsSelected = true;
        await OnSelectionChange.InvokeAsync(new List<SelectionViewModel> { item });
    }

    private async Task OnCheck(SelectionViewModel item, bool selected)
    {
        item.IsSelected = selected;
        if (IsIndeterminate && item.Children != null)
            foreach (var child in Flatten(item.Children).Where(x => x.IsSelectable))
                child.IsSelected = selected;

        var selectedItems = Flatten(Items ?? new()).Concat(_searchResults ?? new()).Where(x => x.IsSelected).Distinct().ToList();
        await OnSelectionChange.InvokeAsync(selectedItems);
    }
}
