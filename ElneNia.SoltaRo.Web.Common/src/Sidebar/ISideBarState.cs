/*
 * Drawer's save-enabled flag and the callback run on state updates.
 */
namespace ElneNia.SoltaRo.Web.Common.UI.Sidebar;


public interface ISideBarState
{
    Action OnStateUpdate { get; set; }
    bool SaveEnabled { get; set; }
}
