/*
 * Stores and reads job records and navigation lists for the current workspace through the
 * repository storage service, under paths built from the workspace id. Two job kinds map to
 * separate folders and navigation files. Saving a job, and by default saving navigation, raises a
 * named event through the customer event service. The constructor subscribes to that same service,
 * so those events come back to this instance as OnJobUpdated or OnNavigationUpdated, and Dispose
 * removes the subscription. Export writes a migration model into a timestamped folder, zips it and
 * deletes the folder; import unpacks a zip stream into a timestamped folder, reads it into a model
 * and deletes it.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class DatabaseRepositoryServiceRw : Interfaces.IDatabaseRepositoryServiceRw, IDisposable
{
	private readonly IWorkspaceLocator _workspaceLocator;
	private readonly IRepositoryStorageService _repositoryStorageService;
	private readonly IAuditService? _auditService;
	private readonly ICustomerEventService _customerEventService;
	private readonly ILogger _logger;

	public event Action<bool>? OnNavigationUpdated;
	public event Action<string>? OnJobUpdated;

	public DatabaseRepositoryServiceRw(
		IWorkspaceLocator workspaceLocator,
		IRepositoryStorageService repositoryStorageService,
		IAuditService? auditService,
		ICustomerEventService customerEventService,
		ILogger<Interfaces.IDatabaseRepositoryServiceRw>? logger = null)
	{
		_workspaceLocator = workspaceLocator;
		_repositoryStorageService = repositoryStorageService;
		_auditService = auditService;
		_customerEventService = customerEventService;
		_logger = LogUtils.GetLoggerOrDefault(logger);
		
		_logger.LogConstruction(this);

		// The event service holds a reference to this handler until Dispose unsubscribes, which
		// keeps this instance reachable from the service.
		_customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
	}
	
	/// <summary>
	/// Matches names of the form "DatabaseRepositoryServiceRw.OnNavigationUpdated" or
	/// "DatabaseRepositoryServiceRw.OnJobUpdated", the same strings the Invoke calls below build;
	/// any other name is ignored.
	/// </summary>
	private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
	{
		if (eventName == $"{nameof(DatabaseRepositoryServiceRw)}.{nameof(OnNavigationUpdated)}")
		{
			// If args does not parse, b stays false. SetNavigation and OnImportJobs send "False",
			// so subscribers receive false.
			bool.TryParse(args, out var b);
			OnNavigationUpdated?.Invoke(b);
		}
		else if (eventName == $"{nameof(DatabaseRepositoryServiceRw)}.{nameof(OnJobUpdated)}")
		{
			OnJobUpdated?.Invoke(args);
		}
	}

	/// <summary>
	/// Removes only the Job-kind folder and navigation.json; the DataCollectionJobs folder and
	/// datacollection_navigation.json are not touched.
	/// </summary>
	public void DeleteDatabase()
	{
		_logger.LogCall(this);
		
		var jobLocationPath = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Jobs";
		_repositoryStorageService.DeleteFolder(jobLocationPath);
		
		var navigationLocationPath = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/navigation.json";
		_repositoryStorageService.DeleteItem(navigationLocationPath);
	}
	
	public List<StorageItem> GetJobsMetadata(JobTypeEnum jobType)
	{
		_logger.LogCall(this);
		
		var jobFolderPath = GetJobFolder(jobType);
		return _repositoryStorageService.GetItems(jobFolderPath);
	}

	/// <summary>
	/// Each stored item in the kind's folder is read as its concrete model type and then upcast to
	/// the shared interface; other kinds throw.
	/// </summary>
	public List<ISaveProjectModelRw> GetJobs(JobTypeEnum jobType)
	{
		_logger.LogCall(this);
		
		if (jobType == JobTypeEnum.Job)
		{
			var jobFolderPath = GetJobFolder(jobType);
			return _repositoryStorageService.GetItems<SaveJobModelRw>(jobFolderPath).ToList<ISaveProjectModelRw>();	
		}
		if (jobType == JobTypeEnum.DataCollectionJobs)
		{
			var jobFolderPath = GetJobFolder(jobType);
			return _repositoryStorageService.GetItems<SaveDataCollectionModelRw>(jobFolderPath).ToList<ISaveProjectModelRw>();	
		}
		
		throw new Exception($"Unknown job type '{jobType}'");
	}
	
	public ISaveProjectModelRw GetJob(JobTypeEnum jobType, string id)
	{
		_logger.LogCall(this, nameof(id), id);
		
		// A null or empty id throws before any storage access.
		if (string.IsNullOrEmpty(id))
		{
			throw new Exception("Missing Job Id is empty.");
		}

		var jobFolderPath = GetJobFolder(jobType);
		var jobPath = $"{jobFolderPath}/{id}.json";
		
		// A missing file throws here, before the kind check, so the type-specific reads below run
		// only on existing paths.
		if (!_repositoryStorageService.ItemExists(jobPath))
		{
			throw new Exception($"There are no jobs with id'{id}'.");
		}
		
		if (jobType == JobTypeEnum.Job)
		{
			return _repositoryStorageService.GetItem<SaveJobModelRw>(jobPath);
		}
		if (jobType == JobTypeEnum.DataCollectionJobs)
		{
			return _repositoryStorageService.GetItem<SaveDataCollectionModelRw>(jobPath);
		}
		
		throw new Exception($"Unknown job type '{jobType}'");
	}

	public void SetJob(JobTypeEnum jobType, ISaveProjectModelRw job)
	{
		_logger.LogCall(this,
			("id", job.Id),
			("name", job.Name));
		
		// A null audit service yields a null using resource, which C# allows, so the save still
		// runs without an audit context.
		using (_auditService?.SetObjectContext(ObjectCategoryEnum.Database, "Job", job.Name))
		{
			var jobFolderPath = GetJobFolder(jobType);
			var jobPath = $"{jobFolderPath}/{job.Id}.json";
		
			// A fresh Etag is written onto the caller's object before saving, so the caller's
			// instance carries the same tag as the stored copy.
			job.Etag = Utility.CreateId();
			_repositoryStorageService.SetItem(jobPath, job);

			// Raised only after SetItem returns, with the job id as args; it comes back through
			// the handler above as OnJobUpdated.
			_customerEventService.InvokeEvent($"{nameof(DatabaseRepositoryServiceRw)}.{nameof(OnJobUpdated)}", job.Id);
		}
	}

	public void DeleteJob(JobTypeEnum jobType, string id)
	{
		_logger.LogCall(this, nameof(id), id);
		
		// Loading the job first supplies its name for the audit context, and it also makes
		// deletion of an empty or unknown id throw instead of deleting nothing. No event is raised
		// on delete.
		var savedJob = GetJob(jobType, id);
		using (_auditService?.SetObjectContext(ObjectCategoryEnum.Database, "Job", savedJob.Name))
		{
			var jobFolderPath = GetJobFolder(jobType);
			var jobPath = $"{jobFolderPath}/{id}.json";
		
			_repositoryStorageService.DeleteItem(jobPath);
		}
	}

	public List<SaveNavigationModel> GetNavigation(JobTypeEnum jobType)
	{
		_logger.LogCall(this);
		
		// Any kind other than Job selects datacollection_navigation.json; unlike GetJobFolder,
		// this does not throw.
		var navigationFile = (jobType == JobTypeEnum.Job)
			? "navigation.json"
			: "datacollection_navigation.json";

		var navigationLocationPath = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/{navigationFile}";
		var navigationItemModel = _repositoryStorageService.GetItemOrCreate<List<SaveNavigationModel>>(navigationLocationPath);
		// ToList returns a new list, so changes to it are not saved until SetNavigation is called.
		return navigationItemModel.ToList();
	}

	/// <summary>
	/// With raiseEvent false, the file is written but no OnNavigationUpdated is raised.
	/// </summary>
	public void SetNavigation(JobTypeEnum jobType, List<SaveNavigationModel> navigationModels, bool raiseEvent = true)
	{
		_logger.LogCall(this);
		
		using (_auditService?.SetObjectContext(ObjectCategoryEnum.Database, "Navigation", string.Empty))
		{
			var navigationFile = (jobType == JobTypeEnum.Job)
				? "navigation.json"
				: "datacollection_navigation.json";

			var navigationLocationPath = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/{navigationFile}";
			_repositoryStorageService.SetItem(navigationLocationPath, navigationModels);
			if (raiseEvent)
			{
				_customerEventService.InvokeEvent($"{nameof(DatabaseRepositoryServiceRw)}.{nameof(OnNavigationUpdated)}", false.ToString());
			}
		}
	}
	
	/// <summary>
	/// With workspace id "w1", Job gives "Segments/w1/Database/Jobs" and DataCollectionJobs gives
	/// "Segments/w1/Database/DataCollectionJobs".
	/// </summary>
	private string GetJobFolder(JobTypeEnum jobType)
	{
		if (jobType == JobTypeEnum.Job)
		{
			return $"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/Jobs";
		}
		if (jobType == JobTypeEnum.DataCollectionJobs)
		{
			return $"Segments/{_workspaceLocator.GetWorkspaceId()}/Database/DataCollectionJobs";
		}
		throw new Exception($"Unknown job type '{jobType}'");
	}

	public void Dispose()
	{
		_logger.LogDisposal(this);
		
		_customerEventService.OnInvokeEvent -= OnCustomerEventServiceOnOnInvokeEvent;
	}

	public byte[] GetJobsExportAsZipBytes(JobTypeEnum jobType, MigrationModelRw exportMigrationModel)
	{
		_logger.LogCall(this);
		
		using (_auditService?.SetObjectContext(ObjectCategoryEnum.Database, "JobsExport", string.Empty))
		{
			var jobExportFolder = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Exports";
			// The folder name has one-second resolution and lives only until the cleanup below.
			var currentJobExportFolder = $"{jobExportFolder}/Export_{DateTime.Now:yyyy-MM-dd HH.mm.ss}";
			
			var navigationFile = (jobType == JobTypeEnum.Job)
				? "navigation.json"
				: "datacollection_navigation.json";
			var exportNavigationFilePath = $"{currentJobExportFolder}/{navigationFile}";
			
			// Set up export
			_repositoryStorageService.SetItem(exportNavigationFilePath, exportMigrationModel.NavigationModels);
			_repositoryStorageService.CreateFolder($"{currentJobExportFolder}/Jobs");
			foreach (var job in exportMigrationModel.SaveProjectModels)
			{
				var jobPath = $"{currentJobExportFolder}/Jobs/{job.Id}.json";
				
				// Each exported model gets a new Etag on the object passed in, so
				// exportMigrationModel's jobs change as a side effect.
				job.Etag = Utility.CreateId();
				_repositoryStorageService.SetItem(jobPath, job);	
			}
			
			// Zip
			var zipPath = new List<string>
			{
				exportNavigationFilePath,
				$"{currentJobExportFolder}/Jobs"
			};
			// The bytes are read before the folder is deleted, so they must be taken before
			// cleanup.
			var bytes = _repositoryStorageService.GetZippedFilesAsBytes(zipPath);

			// Cleanup
			_repositoryStorageService.DeleteFolder(currentJobExportFolder);
			
			return bytes;
		}
	}
	
	public async Task<MigrationModelRw> GetImportModelFromZipStream(JobTypeEnum jobType, Stream zipStream)
	{
		_logger.LogCall(this);
		
		var jobImportFolder = $"Segments/{_workspaceLocator.GetWorkspaceId()}/Imports";
		// Both job kinds are read from a "Jobs" subfolder, matching the layout the export above
		// writes for either kind.
		var importPath = $"{jobImportFolder}/Import_{DateTime.Now:yyyy-MM-dd HH.mm.ss}";
		
		await _repositoryStorageService.ImportZipStream(zipStream, importPath);
		var migrationModel = new MigrationModelRw();
		var navigationFile = (jobType == JobTypeEnum.Job)
			? "navigation.json"
			: "datacollection_navigation.json";
		// The navigation file name follows jobType, so a zip exported for one kind read as the
		// other would look for a different file.
		var navigationModels = _repositoryStorageService.GetItem<List<SaveNavigationModel>>($"{importPath}/{navigationFile}").ToList();
		migrationModel.NavigationModels = navigationModels;
		
		// For any kind other than the two handled here, SaveProjectModels keeps whatever value a
		// new MigrationModelRw starts with.
		if (jobType == JobTypeEnum.Job)
		{
			var saveProjectModels = _repositoryStorageService.GetItems<SaveJobModelRw>($"{importPath}/Jobs").ToList<ISaveProjectModelRw>();
			migrationModel.SaveProjectModels = saveProjectModels;
		}
		else if (jobType == JobTypeEnum.DataCollectionJobs)
		{
			var saveProjectModels = _repositoryStorageService.GetItems<SaveDataCollectionModelRw>($"{importPath}/Jobs").ToList<ISaveProjectModelRw>();
			migrationModel.SaveProjectModels = saveProjectModels;
		}
		
		// The models are already in memory, so the unpacked folder can be removed before
		// returning.
		_repositoryStorageService.DeleteFolder(importPath);
		
		return migrationModel;
	}

	/// <summary>
	/// Writes nothing itself; it only raises the same navigation event that SetNavigation raises,
	/// with "False" as args.
	/// </summary>
	public void OnImportJobs()
	{
		_logger.LogCall(this);
		
		// Import has override files
		_customerEventService.InvokeEvent($"{nameof(DatabaseRepositoryServiceRw)}.{nameof(OnNavigationUpdated)}", false.ToString());
	}
}
