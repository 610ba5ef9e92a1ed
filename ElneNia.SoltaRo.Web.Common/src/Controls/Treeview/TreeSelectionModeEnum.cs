/*
 * Tree selection modes: none, a single item, or several items.
 */
namespace ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;

public enum TreeSelectionModeEnum
{
    None,
    Single,
    Multiple
}
