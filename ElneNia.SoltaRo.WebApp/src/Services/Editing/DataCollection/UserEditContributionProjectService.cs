/*
 * Keeps one user's set of open job editors in memory and turns UI requests (create, open, close,
 * save, rename, move, delete) into calls on the data-collection database service. Confirmations
 * and name prompts go through the notification service, and each completed action is written as
 * session activity. Open editors live in JobEditItems, which is added to and removed from under a
 * lock. Most bulk operations work on a snapshot, so closing or saving never walks the live list. A
 * one-second timer polls the open items for unsaved changes, and the instance registers with a
 * global edit service on construction and unregisters on Dispose.
 */
using ElneNia.SoltaRo.BusinessLayer;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection
{
    /// <summary>
    /// One instance per user session; it is handed to the global edit service as soon as it is
    /// built, so that service can reach it until Dispose.
    /// </summary>
    public class UserEditContributionProjectService : IUserEditContributionProjectService
    {
        private readonly ILogger _logger;
        private readonly IGlobalEditDataCollectionService _globalEditDataCollectionService;
        private readonly IDataCollectionDatabaseServiceRw _dataCollectionDatabaseServiceRw;
        private readonly IDatabaseRepositoryServiceRw _databaseRepositoryService;
        private readonly IDataCollectionRepositoryService _dataCollectionRepositoryService;
        private readonly IRuntimeJobCreatorFactory _runtimeJobCreatorFactory;
        private readonly IUserNotifyService _notificationService;
        private readonly ISourceReportService _sourceReportService;
        private readonly IAuditCustomerUserSessionActivityService _userSessionActivity;
        private readonly IPluginServiceProviderHostRw _pluginServiceProviderHost;
        
        /// <summary>
        /// Raised after almost every mutation, and also forwarded from each open JobEditItem's own
        /// OnPropertiesUpdated because OpenJobInternal subscribes to it.
        /// </summary>
        public event Action OnPropertiesUpdated;
        /// <summary>
        /// Raised by OpenJob with the item to show, whether that item was already open or has just
        /// been created.
        /// </summary>
        public event Action<JobEditItem> OnActivateItem;

        /// <summary>
        /// Adds and removes happen under _lock; bulk operations read a copy taken by
        /// ThreadSafeCopyJobList.
        /// </summary>
        public List<JobEditItem> JobEditItems { get; set; } = new();
        /// <summary>
        /// Holds an item's UniqueId, not its Id; it is set by SetActivePanel and matched by
        /// SaveActiveEditor.
        /// </summary>
        public string ActiveJobUniqueId { get; set; }
        /// <summary>
        /// Recomputed on every timer tick from the IsDirty flags of the open items.
        /// </summary>
        public bool AnyUnsavedChanges { get; set; }

        private readonly object _lock = new();
        private readonly Timer _isDirtyTimer;
        /// <summary>
        /// Last value for which OnPropertiesUpdated was raised. It starts false, so the first tick
        /// that finds a dirty item raises the event.
        /// </summary>
        private bool _previousAnyUnsavedChanges;
        
        public UserEditContributionProjectService(IGlobalEditDataCollectionService globalEditJobService, IDataCollectionDatabaseServiceRw dataCollectionDatabaseServiceRw,
            IDatabaseRepositoryServiceRw databaseRepositoryService, IDataCollectionRepositoryService dataCollectionRepositoryService,
            IRuntimeJobCreatorFactory runtimeJobCreatorFactory, IUserNotifyService notificationService, ISourceReportService sourceReportService,
            IAuditCustomerUserSessionActivityService userSessionActivity, IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost, 
            ILogger<IUserEditContributionProjectService> logger)
        {
            _dataCollectionDatabaseServiceRw = dataCollectionDatabaseServiceRw;
            _databaseRepositoryService = databaseRepositoryService;
            _dataCollectionRepositoryService = dataCollectionRepositoryService;
            _runtimeJobCreatorFactory = runtimeJobCreatorFactory;
            _notificationService = notificationService;
            _sourceReportService = sourceReportService;
            _userSessionActivity = userSessionActivity;
            _pluginServiceProviderHost = pluginServiceProviderHost;
            _logger = logger.GetLoggerOrDefault<IUserEditContributionProjectService>();
            
            _globalEditDataCollectionService = globalEditJobService;
            // Registration happens inside the constructor, so the global service can see this
            // session before the first job is opened.
            _globalEditDataCollectionService.RegisterUserSession(this);
            // The first callback comes after one second and then one arrives every second on a
            // thread-pool thread. IsDirtyCheck therefore runs alongside UI calls, which is why it
            // works on a snapshot of the list.
            _isDirtyTimer = new Timer(IsDirtyCheck, null, TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(1000));
            _logger.LogConstruction(this);
        }

        private void InvokePropertiesUpdated()
        {
            OnPropertiesUpdated?.Invoke();
        }

        /// <summary>
        /// Asks each open item to refresh its dirty state, then ORs the results. Example: items A
        /// and B are clean and A becomes dirty, so AnyUnsavedChanges flips from false to true and
        /// the event fires once. The next tick still gives true and raises nothing. When A is saved
        /// the value goes back to false and the event fires again.
        /// </summary>
        private void IsDirtyCheck(object state)
        {
            var listSafeCopy = ThreadSafeCopyJobList();
            listSafeCopy.ForEach(x => x.CheckIsDirty());
            AnyUnsavedChanges = listSafeCopy.Any(x => x.IsDirty);
            
            if (_previousAnyUnsavedChanges != AnyUnsavedChanges)
            {
                _previousAnyUnsavedChanges = AnyUnsavedChanges;
                InvokePropertiesUpdated();
            }
        }

        /// <summary>
        /// Only Job and Folder are handled. Any other type skips both branches, still raises
        /// OnPropertiesUpdated and returns null. A cancelled or empty prompt returns null before
        /// anything is created or raised.
        /// </summary>
        public async Task<string> Create(DatabaseModelTypeEnumRw type, string parentId)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "type", type.ToString() }, { "parentId", parentId } });
            string itemId = null;
            
            if(type == DatabaseModelTypeEnumRw.Job)
            {
                var name = await _notificationService.ShowPrompt("New Job", "Job Name");
                if (string.IsNullOrEmpty(name)) return null;
                
                // The id returned by the database service is passed back to the caller; the new
                // job is not opened in an editor.
                itemId = _dataCollectionDatabaseServiceRw.Create(DatabaseModelTypeEnumRw.Job, name, parentId);
                await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Create, name, $"The job '{name}' was created");
            }
            else if(type == DatabaseModelTypeEnumRw.Folder)
            {
                var name = await _notificationService.ShowPrompt("New Folder", "Folder Name");
                if (string.IsNullOrEmpty(name)) return null;
                
                itemId = _dataCollectionDatabaseServiceRw.Create(DatabaseModelTypeEnumRw.Folder, name, parentId);
                await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Create, name, $"The folder '{name}' was created");
            }
            InvokePropertiesUpdated();
            return itemId;
        }

        /// <summary>
        /// If an editor with this Id is already in the list, it is only re-activated. No new item
        /// is built and OnPropertiesUpdated is not raised in that case.
        /// </summary>
        public async Task<JobEditItem> OpenJob(string id)
        {            
            _logger.LogCall(this, new Dictionary<string, string> { { "id", id } });
            var job = JobEditItems.FirstOrDefault(x => x.Id == id);
            if (job != null)
            {
                OnActivateItem?.Invoke(job);
                return job;
            }

            var newOpenJob = await OpenJobInternal(id);
            InvokePropertiesUpdated();
            OnActivateItem?.Invoke(newOpenJob);
            return newOpenJob;
        }
        
        /// <summary>
        /// The item is added to the list before the report worksheets are synced. A failed sync is
        /// shown to the user instead of thrown, so the job still stays open and the open is still
        /// recorded as activity.
        /// </summary>
        private async Task<JobEditItem> OpenJobInternal(string id)
        {
            var jobEditItem = new JobEditItem(JobTypeEnum.Ixrovex, id, _runtimeJobCreatorFactory, _dataCollectionDatabaseServiceRw, _databaseRepositoryService, _logger);
            jobEditItem.OnPropertiesUpdated += InvokePropertiesUpdated;
            lock(_lock) JobEditItems.Add(jobEditItem);
            _logger.LogDebug("User opened job '{name}' {id}", jobEditItem.Name, id);
            
            try
            {
                await jobEditItem.Job.SyncReportWorksheets(_sourceReportService, _pluginServiceProviderHost);
            }
            catch(Exception ex)
            {
                _notificationService.ShowError(ex);
            }
            await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Open, jobEditItem.Name, $"The job '{jobEditItem.Name}' was opened");
            return jobEditItem;
        }

        /// <summary>
        /// Returns false when no open editor has this Id, or when the user declines the
        /// unsaved-changes prompt.
        /// </summary>
        public async Task<bool> CloseJob(string id)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", id } });
            var jobEditItem = ThreadSafeCopyJobList().FirstOrDefault(x => x.Id == id);
            if (jobEditItem == null) return false;
            return await CloseJob(jobEditItem);
        }

        /// <summary>
        /// Saving a single editor needs ActiveJobUniqueId to match an open item's UniqueId; if none
        /// matches, nothing is saved.
        /// </summary>
        public void SaveActiveEditor(bool saveAll)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "saveAll", saveAll.ToString() } });
            if (saveAll)
                SaveJobAll();
            else
            {
                var item = JobEditItems.FirstOrDefault(x => x.UniqueId == ActiveJobUniqueId);
                if (item == null) return;
                SaveJob(item);
            }
        }
        
        public void SetActivePanel(string jobUniqueId)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "jobUniqueId", jobUniqueId } });
            ActiveJobUniqueId = jobUniqueId;
        }

        /// <summary>
        /// The confirmation appears only when the item is dirty. On refusal the editor stays open
        /// and false is returned.
        /// </summary>
        public async Task<bool> CloseJob(JobEditItem jobEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });
            if (jobEditItem.IsDirty)
            {
                var answer = await _notificationService.ShowConfirm("Close", $"The job '{jobEditItem.Name}' has unsaved changes. Are you sure you want to close?");
                if (!answer) return false;
            }

            CloseJobInternal(jobEditItem);
            InvokePropertiesUpdated();
            return true;
        }

        /// <summary>
        /// The given item is taken out of a snapshot, not out of JobEditItems, so it stays open. A
        /// single confirmation covers all the other dirty items.
        /// </summary>
        public async Task<bool> CloseAllExcept(JobEditItem jobEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });
            var listCopy = ThreadSafeCopyJobList();
            listCopy.Remove(jobEditItem);
            
            if (listCopy.Any(x => x.IsDirty))
            {
                var answer = await _notificationService.ShowConfirm("Close", "Some jobs have unsaved changes. Are you sure you want to close?");
                if (!answer) return false;
            }

            listCopy.ForEach(CloseJobInternal);
            InvokePropertiesUpdated();
            return true;
        }

        /// <summary>
        /// With skipWarning true every open item is closed without any prompt, and unsaved changes
        /// are discarded.
        /// </summary>
        public async Task<bool> CloseAll(bool skipWarning = false)
        {
            _logger.LogCall(this);
            var listCopy = ThreadSafeCopyJobList();
            if (!skipWarning)
            {
                if (listCopy.Any(x => x.IsDirty))
                {
                    var answer = await _notificationService.ShowConfirm("Close", "Some jobs have unsaved changes. Are you sure you want to close?");
                    if (!answer) return false;
                }
            }

            listCopy.ToList().ForEach(CloseJobInternal);
            InvokePropertiesUpdated();
            return true;
        }
        
        /// <summary>
        /// Disposes the item and removes it from the list while holding _lock. The closing log line
        /// reads Name and Id after disposal.
        /// </summary>
        private void CloseJobInternal(JobEditItem jobEditItem)
        {
            jobEditItem.OnPropertiesUpdated -= InvokePropertiesUpdated;
            lock(_lock)
            {
                jobEditItem.OnPropertiesUpdated += InvokePropertiesUpdated;
                jobEditItem.Dispose();
                JobEditItems.Remove(jobEditItem);
            }
            _logger.LogDebug("User closed job '{name}' {id}", jobEditItem.Name, jobEditItem.Id);
        }

        /// <summary>
        /// Runs synchronously: AsyncHelper.RunSync blocks until the audit record is written, so
        /// callers such as the ForEach in MoveMultiple can use it directly.
        /// </summary>
        public void SaveJob(JobEditItem jobEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });
            jobEditItem.Save();
            AsyncHelper.RunSync(() => _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Save, jobEditItem.Name, $"The job '{jobEditItem.Name}' was saved"));
            InvokePropertiesUpdated();
        }

        /// <summary>
        /// Saves every open item whether it is dirty or not and writes one audit entry per item.
        /// OnPropertiesUpdated is raised once at the end.
        /// </summary>
        public void SaveJobAll()
        {
            _logger.LogCall(this);
            var listSafeCopy = ThreadSafeCopyJobList();
            listSafeCopy.ToList().ForEach(jobEditItem =>
            {
                jobEditItem.Save();
                AsyncHelper.RunSync(() => _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Save, jobEditItem.Name, $"The job '{jobEditItem.Name}' was saved"));
            });
            InvokePropertiesUpdated();
        }
        

        /// <summary>
        /// The prompt is prefilled with "Copy of " plus the current name. An empty or cancelled
        /// answer returns before SaveAs is called.
        /// </summary>
        public async Task SaveJobAs(JobEditItem jobEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });
            var name = await _notificationService.ShowPrompt("Save As", "Name:", "Copy of " + jobEditItem.Name);
            if (string.IsNullOrEmpty(name)) return;

            _logger.LogDebug($"User performed save job '{jobEditItem.Name}' as '{name}'");
            jobEditItem.SaveAs(name);
            // This entry is written after SaveAs and reads jobEditItem.Name at that point.
            await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Create, jobEditItem.Name, $"The job '{name}' was created from  '{jobEditItem.Name}'");
            InvokePropertiesUpdated();
        }

        /// <summary>
        /// Closes without any prompt, so unsaved changes are lost. Because the old item has already
        /// been removed, OpenJob builds a fresh item from storage and raises OnActivateItem for it.
        /// The new item is returned, not the old one.
        /// </summary>
        public async Task<JobEditItem> Reload(JobEditItem jobEditItem)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });
            CloseJobInternal(jobEditItem);
            var job = await OpenJob(jobEditItem.Id);
            _logger.LogDebug("User performed reload job '" + jobEditItem.Name + "'");
            InvokePropertiesUpdated();
            return job;
        }

        /// <summary>
        /// The prompt is prefilled with the current name. An empty answer leaves storage and any
        /// open editor unchanged.
        /// </summary>
        public async Task RenameJob(string jobName, string id)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", id }, { "name", jobName } });
            
            var name = await _notificationService.ShowPrompt("New Name:", "Rename", jobName);
            if (string.IsNullOrEmpty(name)) return;

            // The etag is read before and after the rename so the open editor can be carried
            // forward. Example: editor and storage both hold etag E1, the rename makes storage E2,
            // and the editor is moved to E2. An editor holding anything other than E1 keeps its
            // etag.
            var oldEtag = _dataCollectionDatabaseServiceRw.GetJobEtag(id);
            _dataCollectionDatabaseServiceRw.Rename(id, name);
            _logger.LogDebug($"User performed rename '{jobName}' as '{name}'");
            await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Save, jobName, $"The job '{jobName}' was renamed to '{name}'");
            var newEtag = _dataCollectionDatabaseServiceRw.GetJobEtag(id);
            var jobEditItem = JobEditItems.FirstOrDefault(x => x.Id == id);
            if (jobEditItem != null)
            {
                // The open editor's job name is changed in memory to match the rename in storage.
                jobEditItem.Job.Name = name;
                if (jobEditItem.Job.Etag == oldEtag) jobEditItem.Job.Etag = newEtag;
            }
            
            InvokePropertiesUpdated();
        }

        /// <summary>
        /// Unlike RenameJob, no open editor is touched, because JobEditItems holds only jobs opened
        /// through OpenJob.
        /// </summary>
        public async Task RenameFolder(string folderName, string id)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", id }, { "name", folderName } });
            
            var name = await _notificationService.ShowPrompt("New Name:", "Rename", folderName);
            if (string.IsNullOrEmpty(name)) return;

            _dataCollectionDatabaseServiceRw.Rename(id, name);
            _logger.LogDebug($"User performed rename '{folderName}' as '{name}'");
            await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Save, folderName, $"The folder '{folderName}' was renamed to '{name}'");
            InvokePropertiesUpdated();
        }

        /// <summary>
        /// An open, dirty job has to be saved before it is moved; declining the prompt cancels the
        /// whole move. After the move, the open editor is reset whether or not it was dirty.
        /// </summary>
        public async Task Move(string sourceId, string parentId, bool copy)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "sourceId", sourceId }, { "parentId", parentId }, { "copy", copy.ToString() } });
            var jobEditItem = JobEditItems.FirstOrDefault(x => x.Id == sourceId);
            if (jobEditItem is { IsDirty: true })
            {
                var answer = await _notificationService.ShowConfirm("Move", $"The job '{jobEditItem.Name}' has unsaved changes. Changes will be saved in order to proceed.");
                if(!answer) return;
                SaveJob(jobEditItem);
            }

            _dataCollectionDatabaseServiceRw.Move(sourceId, parentId, copy);
            jobEditItem?.ResetJobToInitialState();
            InvokePropertiesUpdated();
        }

        /// <summary>
        /// Only open jobs that are both dirty and selected are saved first and reset afterwards.
        /// Selected jobs that are open but clean are moved without a reset, unlike Move.
        /// </summary>
        public async Task MoveMultiple(List<string> selectedItemIds, string parentId, bool copy)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "sourceId", selectedItemIds.ToDelimitedList(", ") }, { "parentId", parentId }, { "copy", copy.ToString() } });
            var dirtyJobs = JobEditItems.Where(x => x.IsDirty && selectedItemIds.Contains(x.Id)).ToList();
            if (dirtyJobs.Any())
            {
                var answer = await _notificationService.ShowConfirm("Move", $"Some jobs have unsaved changes. Changes will be saved in order to proceed.");
                if(!answer) return;
                dirtyJobs.ForEach(SaveJob);
            }

            _dataCollectionDatabaseServiceRw.MoveMultiple(selectedItemIds, parentId, copy);
            dirtyJobs.ForEach(x => x.ResetJobToInitialState());
            InvokePropertiesUpdated();
        }

        public async Task Delete(string name, string id)
        {
            _logger.LogCall(this, new Dictionary<string, string> { { "id", id }, { "name", name } });
            // The open editor is closed before the item is removed from storage. If the item is
            // not open, deletion proceeds; declining the close prompt cancels the delete.
            if (ThreadSafeCopyJobList().Any(x => x.Id == id) && !await CloseJob(id)) return;
            // The activity is written before the item is removed from the database service and
            // then from the repository service.
            await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.Job, AuditUserSessionTypeEnum.Delete, name, $"The item '{name}' was deleted");
            _dataCollectionDatabaseServiceRw.Delete(id);
            _dataCollectionRepositoryService.RemoveProject(id);
            InvokePropertiesUpdated();
        }

        /// <summary>
        /// Copies the list under the lock so callers can enumerate, filter or close items while the
        /// timer or another call changes JobEditItems.
        /// </summary>
        private List<JobEditItem> ThreadSafeCopyJobList()
        {
            lock(_lock) return JobEditItems.ToList();
        }

        /// <summary>
        /// The timer is disposed first, and then the session unregisters from the global service.
        /// Open items are disposed last but stay in JobEditItems.
        /// </summary>
        public void Dispose()
        {
            _logger.LogDisposal(this);
            _isDirtyTimer?.SafeDispose();
            try
            {
                _globalEditDataCollectionService.UnregisterUserSession(this);
            }
            catch (Exception)
            {
                //ignore exception - if called due to server disconnect or ending of session, the global service will already be disposed
            }
            
            foreach (var jobEditItem in JobEditItems)
                jobEditItem.SafeDispose();
        }
    }
}
