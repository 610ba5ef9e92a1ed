/*
 * Stores schedules and scheduler settings as JSON items under Segments/{workspaceId}, so each
 * workspace returned by the workspace locator has its own Schedules and ScheduleSettings folders.
 * Reads catch and log deserialization errors and fall back to empty results. Writes and deletes
 * run inside audit object contexts. UpgradeSchedules rebuilds the navigation hierarchy as a tree
 * of NavTreeItem nodes. It then rewrites any schedule whose item list names both a folder and
 * something beneath it, keeping only the topmost selected items.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.Utils.Static;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class ScheduleRepositoryService : IScheduleRepositoryService
{
    private readonly IWorkspaceLocator _workspaceLocator;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IAuditService _auditService;
    private readonly ILogger _logger;

    public ScheduleRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, IAuditService auditService, ILogger<IScheduleRepositoryService>? logger = null)
    {
        _workspaceLocator = workspaceLocator;
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
        _logger = logger.GetLoggerOrDefault<IScheduleRepositoryService>();
        _logger.LogConstruction(this);
    }

    public ScheduledItem GetSchedule(string id)
    {
        _logger.LogCall(this, new Dictionary<string, string>() { { "id", id } });
        try
        {
            // Path example: workspace "w1" and id "s7" read Segments/w1/Schedules/s7.json.
            SaveScheduledItemModel? item = _repositoryStorageService.GetItemOrCreate<SaveScheduledItemModel>($"Segments/{_workspaceLocator.GetWorkspaceId()}/Schedules/{id}.json");
            return new ScheduledItem(item);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed deserializing schedule settings.");
            return new ScheduledItem();
        }
    }

    public List<ScheduledItem> GetSchedules()
    {
        _logger.LogCall(this);
        try
        {
            List<SaveScheduledItemModel>? folderSchedules = _repositoryStorageService.GetItems<SaveScheduledItemModel>($"Segments/{_workspaceLocator.GetWorkspaceId()}/Schedules") ?? new List<SaveScheduledItemModel>();

            List<ScheduledItem> schedules = new List<ScheduledItem>();
            foreach (SaveScheduledItemModel folderSchedule in folderSchedules)
            {
                schedules.Add(new ScheduledItem(folderSchedule));
            }

            return schedules;
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed deserializing list of schedules.");
            return new List<ScheduledItem>();
        }
    }

    public void AddUpdateSchedule(ScheduledItem schedule)
    {
        _logger.LogCall(this, new Dictionary<string, string>() { { "id", schedule.Id } });
        // The new id is written back onto the caller's object, so the caller can use schedule.Id
        // after the save.
        if (string.IsNullOrEmpty(schedule.Id))
        {
            schedule.Id = Utility.CreateId();
        }

        using var context = _auditService.SetObjectContext(ObjectCategoryEnum.Job, "Schedule", schedule.Name);
        _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Schedules/{schedule.Id}.json", schedule.ToSaveModel());
    }

    public void DeleteSchedule(string id)
    {
        _logger.LogCall(this, new Dictionary<string, string>() { { "id", id } });
        // The lookup goes through GetSchedules, so if listing fails it gets an empty list and this
        // throws as though the id were unknown. The name found here is what the audit context
        // records.
        var item = GetSchedules().FirstOrDefault(x => x.Id == id);
        if (item == null)
        {
            throw new Exception($"There is no schedule with id {id}");
        }

        using var context = _auditService.SetObjectContext(ObjectCategoryEnum.Job, "Schedule", item.Name);
        _repositoryStorageService.DeleteItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/Schedules/{id}.json");
    }

    public SchedulerSettings GetSchedulerSettings()
    {
        _logger.LogCall(this);
        return _repositoryStorageService.GetItemOrCreate<SchedulerSettings>($"Segments/{_workspaceLocator.GetWorkspaceId()}/ScheduleSettings/settings.json");
    }

    public void SetSchedulerSettings(SchedulerSettings? settings)
    {
        _logger.LogCall(this);
        using var context = _auditService.SetObjectContext(ObjectCategoryEnum.Job, "Settings");
        _repositoryStorageService.SetItem($"Segments/{_workspaceLocator.GetWorkspaceId()}/ScheduleSettings/settings.json", settings);
    }

    /// <summary>
    /// Normalizes stored item lists. Example: for an ItemList of [A, A1] where A1 is a child of A,
    /// both nodes are marked, A's children are then cleared, and only [A] remains, so the schedule
    /// is saved. Ids missing from the hierarchy are dropped as well, because the result is read
    /// back from the tree.
    /// </summary>
    public void UpgradeSchedules(IJobDatabaseServiceRw jobDatabaseServiceRw)
    {
        // load a flat heirarchy of what we have today
        List<NavigationModelRw> navigationHierarchy = jobDatabaseServiceRw.GetNavigationHierarchy();

        List<NavTreeItem> flatTree = BuildTreeRecurse(navigationHierarchy).Flatten(x => x.Children).ToList();

        // ToDictionary throws if the hierarchy holds the same id twice.
        Dictionary<string, NavTreeItem> flatTreeLookup = flatTree.ToDictionary(x => x.Id);

        // iterate through the list of schedules
        foreach (var schedule in GetSchedules())
        {
            // Selection flags live on one tree shared by all schedules, so they are cleared before
            // each schedule is processed.
            flatTree.ForEach(x => x.IsSelected = false);

            // Both lists are sorted and joined before comparing, so a schedule whose items differ
            // only in order is not rewritten.
            string original = schedule.ItemList.OrderBy(x => x).ToDelimitedList(", ");

            schedule.ItemList.ForEach(x =>
            {
                if (flatTreeLookup.TryGetValue(x, out NavTreeItem value))
                {
                    value.IsSelected = true;
                }
            });

            // This pass runs only after every item has been marked. Deselecting inside the first
            // pass would let a child listed later mark itself again.
            schedule.ItemList.ForEach(x =>
            {
                if (flatTreeLookup.TryGetValue(x, out NavTreeItem value))
                {
                    value.DeselectAllChildren();
                }
            });

            List<string> selected = flatTree.Where(x => x.IsSelected).Select(x => x.Id).ToList();

            string recursed = selected.OrderBy(x => x).ToDelimitedList(", ");

            // Only changed schedules are saved, and the save goes through AddUpdateSchedule so it
            // is audited like any other update.
            if (original != recursed)
            {
                schedule.ItemList = selected;
                AddUpdateSchedule(schedule);
            }
        }
    }

    /// <summary>
    /// Mirrors the navigation model recursively, giving every node a link to its parent and a
    /// Children list, which is empty for leaves.
    /// </summary>
    private List<NavTreeItem> BuildTreeRecurse(List<NavigationModelRw> items, NavTreeItem? parent = null)
    {
        List<NavTreeItem> result = new List<NavTreeItem>();
        foreach (var item in items)
        {
            var vTreeItem = new NavTreeItem(item.Id, parent);
            vTreeItem.Children = BuildTreeRecurse(item.Children, vTreeItem);
            result.Add(vTreeItem);
        }

        return result;
    }
}

/// <summary>
/// A node of the navigation tree that UpgradeSchedules uses to mark which items a schedule selects.
/// </summary>
public class NavTreeItem
{
    public NavTreeItem(string itemId, NavTreeItem? parent)
    {
        Id = itemId;
        Parent = parent;
    }

    public string Id { get; set; }
    public bool IsSelected { get; set; }

    public NavTreeItem? Parent { get; set; }
    public List<NavTreeItem>? Children { get; set; }

    /// <summary>
    /// Clears the selection flag on the node's children and, through Flatten over Children, on
    /// their descendants. The node's own flag is left unchanged.
    /// </summary>
    public void DeselectAllChildren()
    {
        if (Children.Any())
        {
            var selfAndChildren = Children.Flatten(x => x.Children).ToList();
            selfAndChildren.ForEach(x => x.IsSelected = false);
        }
    }
}
