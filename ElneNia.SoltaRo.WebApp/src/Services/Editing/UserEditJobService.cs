/*
 * Keeps one user's set of open job editors and routes creating, opening, saving, renaming, moving,
 * closing and deleting jobs and folders through user prompts, the job database service and the
 * session audit log. Open editors live in JobEditItems, which both UI calls and a one-second timer
 * touch, so adding, removing and snapshotting go through a shared lock. The timer refreshes each
 * editor's dirty state and raises OnPropertiesUpdated only when the overall unsaved flag changes.
 * Most operations also raise that event when they finish so listeners can redraw. The session
 * registers itself with the global edit service on construction and unregisters in Dispose.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Editing;

public class UserEditJobService : IUserEditJobService
{
	/// <summary>
	/// Additions and removals happen under _lock; code that iterates while other threads may change
	/// the list uses ThreadSafeCopyJobList to get a snapshot.
	/// </summary>
	public List<JobEditItem> JobEditItems { get; set; } = new List<JobEditItem>();

	/// <summary>
	/// Raised after most state changes, and also forwarded from each open editor's own
	/// OnPropertiesUpdated while that editor stays subscribed.
	/// </summary>
	public event Action? OnPropertiesUpdated;
	/// <summary>
	/// OpenJob raises this with the editor to bring forward, whether it was already open or has
	/// just been opened.
	/// </summary>
	public event Action<JobEditItem>? OnActivateItem;

	/// <summary>
	/// Set by SetActivePanel and matched against JobEditItem.UniqueId, not Id, by SaveActiveEditor.
	/// </summary>
	public string? ActiveJobUniqueId { get; set; }

	/// <summary>
	/// Recomputed by the timer on every tick as true when any open editor reports IsDirty.
	/// </summary>
	public bool AnyUnsavedChanges { get; set; }

	/// <summary>
	/// Guards changes to JobEditItems and the snapshots taken by ThreadSafeCopyJobList.
	/// </summary>
	private readonly object _lock = new();
	private readonly IGlobalEditJobService _globalEditJobService;
	private readonly IJobDatabaseServiceRw _jobDatabaseServiceRw;
	private readonly IDatabaseRepositoryServiceRw _databaseRepositoryService;
	private readonly IRuntimeJobCreatorFactory _runtimeJobCreatorFactory;
	private readonly IUserNotifyService _notificationService;
	private readonly ISourceReportService _sourceReportService;
	private readonly IAuditCustomerUserSessionActivityService _userSessionActivity;
	private readonly IPluginServiceProviderHostRw _pluginServiceProviderHost;
	private readonly ILogger _logger;

	public UserEditJobService(IGlobalEditJobService globalEditJobService,
		IJobDatabaseServiceRw jobDatabaseServiceRw, IDatabaseRepositoryServiceRw databaseRepositoryService,
		IRuntimeJobCreatorFactory runtimeJobCreatorFactory, IUserNotifyService notificationService,
		ISourceReportService sourceReportService, IAuditCustomerUserSessionActivityService userSessionActivity,
		IUserScopedPluginServiceProviderHostRw pluginServiceProviderHost, ILogger<IUserEditJobService> logger)
	{
		_jobDatabaseServiceRw = jobDatabaseServiceRw;
		_databaseRepositoryService = databaseRepositoryService;
		_runtimeJobCreatorFactory = runtimeJobCreatorFactory;
		_notificationService = notificationService;
		_sourceReportService = sourceReportService;
		_userSessionActivity = userSessionActivity;
		_pluginServiceProviderHost = pluginServiceProviderHost;
		_logger = logger.GetLoggerOrDefault();
		_globalEditJobService = globalEditJobService;
		// The global service keeps a reference to this session until Dispose unregisters it.
		_globalEditJobService.RegisterUserSession(this);

		// The callback first runs after one second and then every second on a timer thread,
		// separate from UI calls.
		_isDirtyTimer = new Timer(IsDirtyCheck, null, TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(1000));

		_logger.LogConstruction(this);
	}

	private void InvokePropertiesUpdated()
	{
		OnPropertiesUpdated?.Invoke();
	}

	private readonly Timer? _isDirtyTimer;
	/// <summary>
	/// The last value reported to listeners. If AnyUnsavedChanges goes from false to true, one
	/// event fires, and later ticks that stay true fire none.
	/// </summary>
	private bool _previousAnyUnsavedChanges;

	private void IsDirtyCheck(object? state)
	{
		// A snapshot is used so that an editor opened or closed during the tick cannot change the
		// list while it is enumerated.
		var jobEditItems = ThreadSafeCopyJobList();
		jobEditItems.ForEach(x => x.CheckIsDirty());

		AnyUnsavedChanges = jobEditItems.Any(x => x.IsDirty);

		if (_previousAnyUnsavedChanges != AnyUnsavedChanges)
		{
			_previousAnyUnsavedChanges = AnyUnsavedChanges;
			InvokePropertiesUpdated();
		}
	}

	/// <summary>
	/// Only the Job and Folder types prompt and create a record. Any other type returns null and
	/// still raises OnPropertiesUpdated.
	/// </summary>
	public async Task<string?> Create(DatabaseModelTypeEnumRw type, string parentId)
	{
		_logger.LogCall(this, new Dictionary<string, string>
		{
			{nameof(type), type.ToString()},
			{nameof(parentId), parentId}
		});

		string? itemId = null;

		if (type == DatabaseModelTypeEnumRw.Job)
		{
			var name = await _notificationService.ShowPrompt("New Job", "Job Name");

			// A cancelled or empty prompt returns before any database write, audit record or
			// event.
			if (string.IsNullOrEmpty(name)) return null;

			itemId = _jobDatabaseServiceRw.Create(DatabaseModelTypeEnumRw.Job, name, parentId);

			await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
				AuditUserSessionTypeEnum.Created, name,
				$"The job '{name}' was created");
		}
		else if (type == DatabaseModelTypeEnumRw.Folder)
		{
			var name = await _notificationService.ShowPrompt("New Folder", "Folder Name");

			if (string.IsNullOrEmpty(name)) return null;

			itemId = _jobDatabaseServiceRw.Create(DatabaseModelTypeEnumRw.Folder, name, parentId);

			await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
				AuditUserSessionTypeEnum.Created, name,
				$"The folder '{name}' was created");
		}

		InvokePropertiesUpdated();

		return itemId;
	}

	/// <summary>
	/// An editor that is already open is reactivated and returned without raising
	/// OnPropertiesUpdated. Otherwise a new editor is created.
	/// </summary>
	public async Task<JobEditItem> OpenJob(string id)
	{
		_logger.LogCall(this, new Dictionary<string, string> { { nameof(id), id } });

		var editItem = JobEditItems.FirstOrDefault(x => x.Id == id);
		if (editItem is not null)
		{
			OnActivateItem?.Invoke(editItem);
			return editItem;
		}


		var newEditItem = await OpenJobInternal(id);

		InvokePropertiesUpdated();
		OnActivateItem?.Invoke(newEditItem);
		return newEditItem;
	}

	private async Task<JobEditItem> OpenJobInternal(string id)
	{
		// The editor is added to the list before the worksheet sync, so it stays tracked even if
		// that sync fails.
		var jobEditItem = new JobEditItem(JobTypeEnum.FrameworkJob, id, _runtimeJobCreatorFactory,
			_jobDatabaseServiceRw, _databaseRepositoryService, _logger);

		jobEditItem.OnPropertiesUpdated += InvokePropertiesUpdated;

		lock (_lock)
		{
			JobEditItems.Add(jobEditItem);
		}

		_logger.LogDebug("User opened job '{name}' {id}", jobEditItem.Name, id);

		// A sync failure is only shown to the user. The job still opens and the open is still
		// audited.
		try
		{
			await jobEditItem.Job.SyncReportWorksheets(_sourceReportService, _pluginServiceProviderHost);
		}
		catch (Exception e)
		{
			_notificationService.ShowError(e);
		}

		await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
			AuditUserSessionTypeEnum.Opened,
			jobEditItem.Name, $"The job '{jobEditItem.Name}' was opened");

		return jobEditItem;
	}

	public async Task<bool> CloseJob(string id)
	{
		_logger.LogCall(this, new Dictionary<string, string> { { nameof(id), id } });

		// Returns false when no editor with this id is open. Delete checks for an open editor
		// first, so there a false result means the user declined the prompt.
		var jobEditItem = ThreadSafeCopyJobList().FirstOrDefault(x => x.Id == id);

		if (jobEditItem == null) return false;

		return await CloseJob(jobEditItem);
	}

	public void SaveActiveEditor(bool saveAll)
	{

		_logger.LogCall(this, new Dictionary<string, string> { { nameof(saveAll), saveAll.ToString() } });

		if (saveAll)
		{
			SaveJobAll();
			return;
		}

		// Nothing is saved if no panel has been activated or the active editor has been closed.
		var jobEditItem = JobEditItems.FirstOrDefault(x => x.UniqueId == ActiveJobUniqueId);
		if (jobEditItem == null) return;

		SaveJob(jobEditItem);
	}

	public void SetActivePanel(string jobUniqueId)
	{
		_logger.LogCall(this, new Dictionary<string, string> { { nameof(jobUniqueId), jobUniqueId } });

		ActiveJobUniqueId = jobUniqueId;
	}

	/// <summary>
	/// Returns false only when the editor is dirty and the user declines. Otherwise the editor is
	/// closed and true is returned.
	/// </summary>
	public async Task<bool> CloseJob(JobEditItem jobEditItem)
	{
		_logger.LogCall(this,
			new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });

		if (jobEditItem.IsDirty)
		{
			var result =
				await _notificationService.ShowConfirm("Close",
					$"The job '{jobEditItem.Name}' has unsaved changes. Are you sure you want to close?");

			if (!result) return false;
		}

		CloseJobInternal(jobEditItem);
		InvokePropertiesUpdated();

		return true;
	}

	/// <summary>
	/// One prompt covers all the other dirty editors. The editor that is kept open is not checked.
	/// </summary>
	public async Task<bool> CloseAllExcept(JobEditItem jobEditItem)
	{
		_logger.LogCall(this,
			new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });

		var listCopy = ThreadSafeCopyJobList();
		listCopy.Remove(jobEditItem);

		if (listCopy.Any(x => x.IsDirty))
		{
			var result = await _notificationService.ShowConfirm("Close",
				"Some jobs have unsaved changes. Are you sure you want to close?");

			if (!result) return false;
		}

		listCopy.ForEach(CloseJobInternal);
		InvokePropertiesUpdated();

		return true;
	}

	/// <summary>
	/// With skipWarning true, every editor is closed without a dirty check, and unsaved changes are
	/// discarded.
	/// </summary>
	public async Task<bool> CloseAll(bool skipWarning = false)
	{
		_logger.LogCall(this);

		var listCopy = ThreadSafeCopyJobList();

		if (!skipWarning)
		{
			if (listCopy.Any(x => x.IsDirty))
			{
				var result = await _notificationService.ShowConfirm("Close",
					"Some jobs have unsaved changes. Are you sure you want to close?");

				if (!result) return false;
			}
		}


		listCopy.ToList().ForEach(CloseJobInternal);
		InvokePropertiesUpdated();

		return true;
	}

	/// <summary>
	/// Unsubscribing first stops the disposed editor from raising events into this session.
	/// Disposal and removal happen together under the lock, so a snapshot taken afterwards no
	/// longer contains the item.
	/// </summary>
	private void CloseJobInternal(JobEditItem jobEditItem)
	{
		jobEditItem.OnPropertiesUpdated -= InvokePropertiesUpdated;

		lock (_lock)
		{
			jobEditItem.Dispose();
			JobEditItems.Remove(jobEditItem);
		}

		_logger.LogDebug("User closed job '{name}' {id}", jobEditItem.Name, jobEditItem.Id);
	}

	public void SaveJob(JobEditItem jobEditItem)
	{
		_logger.LogCall(this,
			new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });

		jobEditItem.Save();

		// The audit call is awaited synchronously because this method is not async.
		AsyncHelper.RunSync(() => _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
			AuditUserSessionTypeEnum.Saved, jobEditItem.Name,
			$"The job '{jobEditItem.Name}' was saved"));

		InvokePropertiesUpdated();
	}

	/// <summary>
	/// Saves every open editor, dirty or not, and records one audit entry per job.
	/// </summary>
	public void SaveJobAll()
	{
		_logger.LogCall(this);

		var listCopy = ThreadSafeCopyJobList();

		listCopy.ToList().ForEach(jobEditItem =>
		{
			jobEditItem.Save();

			AsyncHelper.RunSync(() => _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
				AuditUserSessionTypeEnum.Saved, jobEditItem.Name, $"The job '{jobEditItem.Name}' was saved"));
		});

		InvokePropertiesUpdated();
	}

	public async Task SaveJobAs(JobEditItem jobEditItem)
	{
		_logger.LogCall(this,
			new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });

		// The prompt is prefilled from the current name; for a job named "Sales" it shows "Copy of
		// Sales". An empty result cancels.
		var name = await _notificationService.ShowPrompt("Save As", "Name:", "Copy of " + jobEditItem.Name);
		if (string.IsNullOrEmpty(name)) return;

		_logger.LogDebug($"User performed save job '{jobEditItem.Name}' as '{name}'");
		jobEditItem.SaveAs(name);

		await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
			AuditUserSessionTypeEnum.Created, jobEditItem.Name,
			$"The job '{name}' was created from  '{jobEditItem.Name}'");

		InvokePropertiesUpdated();
	}

	/// <summary>
	/// Closes the editor without a dirty prompt, discarding unsaved changes. OpenJob then builds a
	/// fresh editor, because the id is no longer in the list.
	/// </summary>
	public async Task<JobEditItem> Reload(JobEditItem jobEditItem)
	{
		_logger.LogCall(this,
			new Dictionary<string, string> { { "id", jobEditItem.Id }, { "name", jobEditItem.Name } });

		CloseJobInternal(jobEditItem);
		var newJobEditItem = await OpenJob(jobEditItem.Id);

		_logger.LogDebug("User performed reload job '" + jobEditItem.Name + "'");

		InvokePropertiesUpdated();

		return newJobEditItem;
	}

	public async Task RenameJob(string jobName, string id)
	{
		_logger.LogCall(this, new Dictionary<string, string> { { "id", id }, { "name", jobName } });

		var name = await _notificationService.ShowPrompt("New Name:", "Rename", jobName);

		if (string.IsNullOrEmpty(name)) return;

		// The etag is read before and after the rename so that an open editor can be brought up to
		// date below.
		var oldEtag = _jobDatabaseServiceRw.GetJobEtag(id);

		_jobDatabaseServiceRw.Rename(id, name);
		_logger.LogDebug($"User performed rename '{jobName}' as '{name}'");

		await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
			AuditUserSessionTypeEnum.Saved, jobName, $"The job '{jobName}' was renamed to '{name}'");

		var newEtag = _jobDatabaseServiceRw.GetJobEtag(id);

		var jobEditItem = JobEditItems.FirstOrDefault(x => x.Id == id);

		if (jobEditItem is not null)
		{
			jobEditItem.Job.Name = name;

			// The new etag is applied only if the editor still held the etag from before the
			// rename. An editor holding a different etag keeps it.
			if (jobEditItem.Job.Etag == oldEtag)
			{
				jobEditItem.Job.Etag = newEtag;
			}
		}

		InvokePropertiesUpdated();
	}

	/// <summary>
	/// Renames only in the database. Open editors are not updated, unlike RenameJob.
	/// </summary>
	public async Task RenameFolder(string folderName, string id)
	{
		_logger.LogCall(this, new Dictionary<string, string> { { "id", id }, { "name", folderName } });

		var name = await _notificationService.ShowPrompt("New Name:", "Rename", folderName);
		if (string.IsNullOrEmpty(name)) return;

		_jobDatabaseServiceRw.Rename(id, name);
		_logger.LogDebug($"User performed rename '{folderName}' as '{name}'");

		await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
			AuditUserSessionTypeEnum.Saved, folderName,
			$"The folder '{folderName}' was renamed to '{name}'");

		InvokePropertiesUpdated();
	}

	// ReSharper disable once TooManyDeclarations
	public async Task Move(string sourceId, string parentId, bool copy)
	{
		_logger.LogCall(this,
			new Dictionary<string, string>
			{
				{ nameof(sourceId), sourceId }, { nameof(parentId), parentId }, { nameof(copy), copy.ToString() }
			});

		// Only the editor for sourceId is checked. If it is dirty, the user must agree to save it
		// first, and declining cancels the move.
		var jobEditItem = JobEditItems.FirstOrDefault(x => x.Id == sourceId);

		if (jobEditItem is not null && jobEditItem.IsDirty)
		{
			var result =
				await _notificationService.ShowConfirm("Move",
					$"The job '{jobEditItem.Name}' has unsaved changes. Changes will be saved in order to proceed.");

			if (!result) return;

			SaveJob(jobEditItem);
		}

		_jobDatabaseServiceRw.Move(sourceId, parentId, copy);
		// After the database move, any open editor for the source is reset, whether or not it was
		// dirty.
		jobEditItem?.ResetJobToInitialState();
		InvokePropertiesUpdated();
	}

	public async Task MoveMultiple(List<string> selectedItemIds, string parentId, bool copy)
	{
		_logger.LogCall(this,
			new Dictionary<string, string>
			{
				{ "sourceId", string.Join(", ", selectedItemIds) },
				{ nameof(parentId), parentId },
				{ nameof(copy), copy.ToString() }
			});

		// Collects only the dirty open editors among the selected ids. These same editors are
		// saved and, after the move, reset. Clean open editors are left alone, unlike in Move.
		var unsavedItems = JobEditItems.Where(x => x.IsDirty && selectedItemIds.Contains(x.Id)).ToList();

		if (unsavedItems.Any())
		{
			var result =
				await _notificationService.ShowConfirm("Move",
					"Some jobs have unsaved changes. Changes will be saved in order to proceed.");

			if (!result) return;

			unsavedItems.ForEach(SaveJob);
		}

		_jobDatabaseServiceRw.MoveMultiple(selectedItemIds, parentId, copy);
		unsavedItems.ForEach(x => x.ResetJobToInitialState());
		InvokePropertiesUpdated();
	}

	public async Task Delete(string name, string id)
	{
		_logger.LogCall(this, new Dictionary<string, string> { { "id", id }, { "name", name } });

		// Any open editor for the item is closed before the record is audited and deleted.
		// Declining the close prompt for an open editor cancels the delete.
		if (ThreadSafeCopyJobList().Any(x => x.Id == id) && !await CloseJob(id)) return;

		// The deletion is audited before the record is removed from the database.
		await _userSessionActivity.RecordSessionActivity(AuditUserSessionAreaEnum.FrameworkJob,
			AuditUserSessionTypeEnum.Deleted, name, $"The item '{name}' was deleted");

		_jobDatabaseServiceRw.Delete(id);
		InvokePropertiesUpdated();
	}

	/// <summary>
	/// Returns a copy made under the lock, so callers can enumerate it or close items while the
	/// real list changes.
	/// </summary>
	private List<JobEditItem> ThreadSafeCopyJobList()
	{
		lock (_lock)
		{
			return JobEditItems.ToList();
		}
	}

	public void Dispose()
	{
		_logger.LogDisposal(this);

		// The timer is stopped first so that no dirty check runs against editors being disposed
		// below.
		_isDirtyTimer?.SafeDispose();

		try
		{
			// A failure here is swallowed so that the open editors are still disposed.
			_globalEditJobService.UnregisterUserSession(this);
		}
		catch (Exception)
		{
			//Ignore
		}

		// Each editor is disposed but is neither removed from the list nor unsubscribed from
		// OnPropertiesUpdated.
		foreach (var jobEditItem in JobEditItems)
		{
			jobEditItem.SafeDispose();
		}
	}
}
