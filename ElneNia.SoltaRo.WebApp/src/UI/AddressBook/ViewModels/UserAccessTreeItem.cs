using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

namespace ElneNia.SoltaRo.WebApp.UI.AddressBook.ViewModels;

/// <summary>
/// One dimension element in the access rules dialog: the access given to it explicitly, and the
/// access it takes from an ancestor that gives its children or descendants.
/// </summary>
public class UserAccessTreeItem
{
    public UserAccessTreeItem(int id, string displayName, ElementSecurityTypeEnum elementSecurityType, UserAccessTreeItem parent)
    {
        ID = id;
        DisplayName = displayName;
        ElementSecurityType = elementSecurityType;
        Parent = parent;
    }

    public int ID { get; }
    public string DisplayName { get; }
    public UserAccessTreeItem Parent { get; }
    public List<UserAccessTreeItem> Children { get; set; } = new();
    public bool HasChildren => Children.Any();
    public bool IsVisible { get; set; } = true;
    public bool IsExpanded { get; set; }

    public ElementSecurityTypeEnum ElementSecurityType { get; set; }

    /// <summary>
    /// Access that an ancestor gives this element.
    /// </summary>
    public bool HasImplicitAccess { get; private set; }

    public bool IsThisItem => ElementSecurityType == ElementSecurityTypeEnum.SingleElement;
    public bool IsChildren => ElementSecurityType == ElementSecurityTypeEnum.ElementAndChildren;
    public bool IsDescendants => ElementSecurityType == ElementSecurityTypeEnum.ElementAndDescendants;

    /// <summary>
    /// A flat dimension's element is either in or out.
    /// </summary>
    public bool HasFlatAccess
    {
        get => ElementSecurityType != ElementSecurityTypeEnum.NoAccess;
        set => ElementSecurityType = value ? ElementSecurityTypeEnum.SingleElement : ElementSecurityTypeEnum.NoAccess;
    }

    public string ImageName =>
        IsThisItem ? "ExplicitThisItem" :
        IsChildren ? "ExplicitChildren" :
        IsDescendants ? "ExplicitDescendants" :
        HasImplicitAccess ? "ImplicitAccess" : "NoAccess";

    public string ToggleToolTip =>
        IsThisItem ? "Access provided to this item" :
        IsChildren ? "Access provided to this item and children" :
        IsDescendants ? "Access provided to this item and descendants" :
        HasImplicitAccess ? "Access inherited from ancestor" : "No access";

    /// <summary>
    /// Steps to the next access type (none, item, children, descendants, none) and passes the
    /// change down the whole tree.
    /// </summary>
    public void ExecuteToggleUserAccess()
    {
        ElementSecurityType = ElementSecurityType switch
        {
            ElementSecurityTypeEnum.NoAccess => ElementSecurityTypeEnum.SingleElement,
            ElementSecurityTypeEnum.SingleElement => ElementSecurityTypeEnum.ElementAndChildren,
            ElementSecurityTypeEnum.ElementAndChildren => ElementSecurityTypeEnum.ElementAndDescendants,
            _ => ElementSecurityTypeEnum.NoAccess
        };

        var root = this;
        while (root.Parent != null)
            root = root.Parent;
        root.UpdateEffectiveAccess(false, false);
    }

    /// <summary>
    /// Sets the inherited access of this element from what its parent gives, then of its children.
    /// </summary>
    public void UpdateEffectiveAccess(bool parentGivesChildren, bool ancestorGivesDescendants)
    {
        HasImplicitAccess = parentGivesChildren || ancestorGivesDescendants;
        foreach (var child in Children)
            child.UpdateEffectiveAccess(IsChildren, ancestorGivesDescendants || IsDescendants);
    }

    /// <summary>
    /// Expands every ancestor so this element shows in the tree.
    /// </summary>
    public void EnsureVisible()
    {
        for (var parent = Parent; parent != null; parent = parent.Parent)
            parent.IsExpanded = true;
    }
}
