using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;

public partial class ScheduledItem
{
    /// <summary>
    /// The names of the scheduled jobs and folders, found by id in the navigation items; an id
    /// that is not there is shown as it is.
    /// </summary>
    public string GetDescription(List<NavigationModelRw> navigationItems)
    {
        return ItemList.Select(id => navigationItems?.FirstOrDefault(x => x.Id == id)?.Name ?? id).ToDelimitedList(", ");
    }
}
