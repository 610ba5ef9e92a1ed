namespace ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;

/// <summary>
/// One node of a selection tree. A virtual node gets its children only when it is first
/// expanded (the tree raises OnLoadVirtualItems); only selectable nodes can be selected. Path is
/// the ids from the root down, joined by "/".
/// </summary>
public class SelectionViewModel
{
    public SelectionViewModel(string id, string name, SelectionViewModel parent = null, bool isSelectable = true, bool isVirtual = false, object tag = null, string icon = null)
    {
        Id = id;
        Name = name;
        Parent = parent;
        IsSelectable = isSelectable;
        IsVirtual = isVirtual;
        Tag = tag;
        Icon = icon;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string DisplayName => string.IsNullOrEmpty(Name) ? Id : Name;
    public SelectionViewModel Parent { get; set; }
    public List<SelectionViewModel> Children { get; set; } = new();
    public bool IsSelectable { get; set; }
    public bool IsVirtual { get; set; }
    public bool IsSelected { get; set; }
    public bool IsExpanded { get; set; }
    public bool IsVisible { get; set; } = true;
    public object Tag { get; set; }
    public string Icon { get; set; }

    /// <summary>
    /// 0 for a root node, 1 for its children, and so on.
    /// </summary>
    public int Level => Parent == null ? 0 : Parent.Level + 1;

    public string Path => Parent == null ? Id : Parent.Path + "/" + Id;

    /// <summary>
    /// True while a virtual node's children have not been asked for yet.
    /// </summary>
    public bool NeedsLoading => IsVirtual && (Children == null || Children.Count == 0);

    /// <summary>
    /// Expands every parent so the node shows.
    /// </summary>
    public void EnsureVisible()
    {
        IsVisible = true;
        for (var parent = Parent; parent != null; parent = parent.Parent)
        {
            parent.IsExpanded = true;
            parent.IsVisible = true;
        }
    }

    public override string ToString() => Path;
}
