/*
 * Models the job tree as linked nodes built from saved folders and jobs, and finds nodes in it.
 * Callers link each level with SetChildren, which also sets each child's Parent. SetPath must run
 * once the parents above are linked, because it walks the Parent chain, and Path and the path
 * search depend on it. The static finders search depth first and return the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;

/// <summary>
/// One node of the job tree: a folder with its children, or a job. Paths are the names from the
/// root down, joined with '/'.
/// </summary>
public class NavigationModelRw
{
    public string Id { get; }
    public string ParentId { get; }
    public string Name { get; }
    public DatabaseModelTypeEnumRw Type { get; }
    public NavigationModelRw Parent { get; private set; }
    public List<NavigationModelRw> Children { get; private set; } = new List<NavigationModelRw>();
    public List<string> PathParts { get; private set; } = new List<string>();
    /// <summary>
    /// Before SetPath this is only the name; with PathParts ["Finance", "Monthly"] and name "Sales"
    /// it is "Finance/Monthly/Sales".
    /// </summary>
    public string Path => string.Join("/", PathParts.Append(Name));

    public NavigationModelRw(SaveNavigationModel model)
    {
        Id = model.Id;
        ParentId = model.ParentId;
        Name = model.Name;
        Type = DatabaseModelTypeEnumRw.Folder;
    }

    public NavigationModelRw(ISaveProjectModelRw model)
    {
        Id = model.Id;
        ParentId = model.ParentId;
        Name = model.Name;
        Type = DatabaseModelTypeEnumRw.Job;
    }

    public void SetChildren(List<NavigationModelRw> children)
    {
        Children = children;
        Children.ForEach(x => x.Parent = this);
    }

    /// <summary>
    /// Sets the names of the folders above this node.
    /// </summary>
    public void SetPath()
    {
        var parts = new List<string>();
        // Walking up and inserting at the front leaves the root's name first.
        for (var parent = Parent; parent != null; parent = parent.Parent)
            parts.Insert(0, parent.Name);
        PathParts = parts;
    }

    /// <summary>
    /// The job itself, or every job below a folder.
    /// </summary>
    public List<NavigationModelRw> GetJobs()
    {
        // A folder with no jobs below it gives an empty list.
        return Type == DatabaseModelTypeEnumRw.Job
            ? new List<NavigationModelRw> { this }
            : Children.SelectMany(x => x.GetJobs()).ToList();
    }

    public static NavigationModelRw GetNavigationItemById(string id, List<NavigationModelRw> items) =>
        Find(items, x => x.Id == id);

    /// <summary>
    /// Leading and trailing slashes of the search path are ignored and case does not matter, so
    /// "/finance/monthly/" finds "Finance/Monthly"; a null path matches nothing.
    /// </summary>
    public static NavigationModelRw GetNavigationItemByPath(string path, List<NavigationModelRw> items) =>
        Find(items, x => string.Equals(x.Path, path?.Trim('/'), StringComparison.OrdinalIgnoreCase));

    public static NavigationModelRw GetNavigationItemByName(string name, List<NavigationModelRw> items) =>
        Find(items, x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    private static NavigationModelRw Find(List<NavigationModelRw> items, Func<NavigationModelRw, bool> match)
    {
        if (items == null)
            return null;
        // Each item is tested before its children, so a match higher up, or earlier in the list,
        // wins.
        foreach (var item in items)
        {
            if (match(item))
                return item;
            var found = Find(item.Children, match);
            if (found != null)
                return found;
        }
        return null;
    }
}
