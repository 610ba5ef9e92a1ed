namespace ElneNia.SoltaRo.Web.Common.UI.Sidebar;

/// <summary>
/// One per user session: panes ask it to open or close the drawer and hosted forms to switch the
/// Save button; the page hosting the SideBarContainer listens to the events.
/// </summary>
public class SideBarService : ISideBarService
{
    public event Action<SideBarOptions> OnShowSideBar;
    public event Action<bool> OnSaveEnabledChanged;
    public event Action OnCloseSideBar;

    public void CloseDrawer() => OnCloseSideBar?.Invoke();

    public void OpenDrawer(SideBarOptions options) => OnShowSideBar?.Invoke(options);

    public void UpdateSaveState(bool enabled) => OnSaveEnabledChanged?.Invoke(enabled);
}
