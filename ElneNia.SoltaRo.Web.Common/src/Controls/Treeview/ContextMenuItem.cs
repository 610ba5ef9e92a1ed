namespace ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;

/// <summary>
/// One entry of a context menu (TelerikContextMenu reads Text, Icon, Items, Separator and
/// Disabled); Id tells the click handler which entry was chosen. A Font Awesome icon name such as
/// "fa-paste" gets its "fa far" classes.
/// </summary>
public class ContextMenuItem
{
    /// <summary>
    /// A separator line when separator is true.
    /// </summary>
    public ContextMenuItem(bool separator)
    {
        Separator = separator;
    }

    public ContextMenuItem(string id, string text, string icon = "")
    {
        Id = id;
        Text = text;
        Icon = string.IsNullOrEmpty(icon) ? null : icon.StartsWith("fa-") ? "fa far " + icon : icon;
    }

    public string Id { get; set; }
    /// <summary>
    /// The name some click handlers read the entry's Id under.
    /// </summary>
    public string CommandName { get => Id; set => Id = value; }
    public string Text { get; set; }
    public string Icon { get; set; }
    public bool Separator { get; set; }
    public bool Disabled { get; set; }
    public string Value { get; set; }
    public List<ContextMenuItem> Items { get; set; }

    public override string ToString() => Id;
}
