/*
 * Declares the per-user editing contract for jobs and folders held in a parent-child structure.
 * Items can be created under a parent, opened, saved, renamed, moved or copied, deleted and
 * closed, and the open ones are exposed as JobEditItems. OnPropertiesUpdated and OnActivateItem
 * let listeners react to property changes and to an item being activated. Implementations must be
 * disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

public interface IBaseUserEditJobService : IDisposable
{
    public event Action OnPropertiesUpdated;
    public event Action<JobEditItem> OnActivateItem;

    public List<JobEditItem> JobEditItems { get; }

    public bool AnyUnsavedChanges { get; set; }

    public Task<string> Create(DatabaseModelTypeEnumRw type, string parentId);

    public Task<JobEditItem> OpenJob(string id);

    public void SaveJob(JobEditItem jobEditItem);

    public Task SaveJobAs(JobEditItem jobEditItem);

    public void SaveJobAll();

    public Task<JobEditItem> Reload(JobEditItem lastClickedJobItem);

    public Task RenameJob(string jobName, string id);

    public Task RenameFolder(string folderName, string id);

    /// <summary>
    /// copy defaults to false, the same default as MoveMultiple, so leaving it out moves.
    /// </summary>
    public Task Move(string sourceId, string parentId, bool copy = false);

    public Task Delete(string name, string id);

    public Task<bool> CloseJob(JobEditItem jobEditItem);

    public Task<bool> CloseAllExcept(JobEditItem jobEditItem);

    public Task<bool> CloseAll(bool skipWarning = false);

    /// <summary>
    /// Overload of CloseJob that takes a string instead of the edit item itself.
    /// </summary>
    public Task<bool> CloseJob(string jobEditItem);

    public void SaveActiveEditor(bool saveAll);

    public void SetActivePanel(string jobUniqueId);

    /// <summary>
    /// The third argument (copy) is passed on as it stands; the tree's drag and drop leaves it out
    /// and so moves.
    /// </summary>
    Task MoveMultiple(List<string> selectedItemIds, string parentId, bool copy = false);
}
