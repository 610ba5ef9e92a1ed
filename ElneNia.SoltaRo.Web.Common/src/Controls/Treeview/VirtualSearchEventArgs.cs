namespace ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;

/// <summary>
/// Raised by a searchable tree whose items load on demand: the handler fills Results with the
/// items matching SearchText, which the tree then shows in place of its items.
/// </summary>
public class VirtualSearchEventArgs : EventArgs
{
    public VirtualSearchEventArgs(string searchText)
    {
        SearchText = searchText;
    }

    public string SearchText { get; }

    public List<SelectionViewModel> Results { get; set; }
}
