using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;

/// <summary>
/// A node of the job navigation tree: a folder (from its navigation entry) or a job, with its
/// children. PathParts are the names from the root down to the node itself, so Path reads
/// "Folder >> Job" and a path lookup takes "Folder/Job".
/// </summary>
public class NavigationModelRw
{
    public NavigationModelRw(SaveNavigationModel folder)
    {
        Id = folder.Id;
        ParentId = folder.ParentId;
        Name = folder.Name;
        Type = DatabaseModelTypeEnumRw.Folder;
    }

    public NavigationModelRw(ISaveProjectModelRw job)
    {
        Id = job.Id;
        ParentId = job.ParentId;
        Name = job.Name;
        Type = DatabaseModelTypeEnumRw.Job;
    }

    public string Id { get; }
    public string ParentId { get; }
    public string Name { get; }
    public DatabaseModelTypeEnumRw Type { get; }
    public NavigationModelRw Parent { get; private set; }
    public List<NavigationModelRw> Children { get; private set; } = new();
    public List<string> PathParts { get; private set; } = new();
    public string Path { get; private set; } = string.Empty;

    public void SetChildren(List<NavigationModelRw> children)
    {
        Children = children;
        children.ForEach(x => x.Parent = this);
    }

    public void SetPath()
    {
        var parts = new List<string>();
        for (var node = this; node != null; node = node.Parent)
        {
            parts.Insert(0, node.Name);
        }
        PathParts = parts;
        Path = parts.ToDelimitedList(" >> ");
    }

    public static NavigationModelRw GetNavigationItemById(string id, List<NavigationModelRw> items)
    {
        return items.Flatten(x => x.Children).FirstOrDefault(x => x.Id == id);
    }

    public static NavigationModelRw GetNavigationItemByPath(string path, List<NavigationModelRw> items)
    {
        return items.Flatten(x => x.Children).FirstOrDefault(x => string.Join("/", x.PathParts).Equals(path, System.StringComparison.OrdinalIgnoreCase));
    }

    public static NavigationModelRw GetNavigationItemByName(string name, List<NavigationModelRw> items)
    {
        return items.Flatten(x => x.Children).FirstOrDefault(x => x.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
    }
}
