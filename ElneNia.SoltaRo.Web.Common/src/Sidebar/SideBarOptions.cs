namespace ElneNia.SoltaRo.Web.Common.UI.Sidebar;

/// <summary>
/// What the sidebar drawer shows: a title, the component to host with its parameters, and the
/// callbacks run on save (given the hosted component) and on close.
/// </summary>
public class SideBarOptions
{
    public string Title { get; set; } = string.Empty;
    public Type? ComponentType { get; set; }
    public Dictionary<string, object> Parameters { get; set; } = new();
    public bool ShowSave { get; set; }
    public Func<object, Task>? SaveCallback { get; set; }
    public Action? CloseCallback { get; set; }
}
