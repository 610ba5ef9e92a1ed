/*
 * Drawer control: callers open it with options, close it or set its save state, and listeners get
 * matching events.
 */
using Microsoft.AspNetCore.Components;

namespace ElneNia.SoltaRo.Web.Common.UI.Sidebar;


public interface ISideBarService
{
    event Action<SideBarOptions> OnShowSideBar;
    event Action<bool> OnSaveEnabledChanged;
    event Action OnCloseSideBar;

    void CloseDrawer();
    void OpenDrawer(SideBarOptions options);
    void UpdateSaveState(bool enabled);
}
