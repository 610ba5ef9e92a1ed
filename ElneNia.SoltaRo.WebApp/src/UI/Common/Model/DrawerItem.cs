/*
 * Holds the label, icon and separator flag for one drawer entry, with Separator starting false.
 */
namespace ElneNia.SoltaRo.WebApp.UI.Common.Model;

public class DrawerItem {
    public string Text { get; set; }
    public string Icon { get; set; }
    public bool Separator { get; set; }

    public DrawerItem(string name, string icon) {
        Text = name;
        Icon = icon;
    }
}
