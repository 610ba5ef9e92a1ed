namespace MudBlazor;

/// <summary>
/// The synchronous MudTabs.ActivatePanel of the MudBlazor 7 API that the views call; MudBlazor 9
/// only has ActivatePanelAsync.
/// </summary>
public static class MudTabsExtensions
{
    public static void ActivatePanel(this MudTabs tabs, object id, bool ignoreDisabledState = false)
    {
        _ = tabs.ActivatePanelAsync(id, ignoreDisabledState);
    }
}
