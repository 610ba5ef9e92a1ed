/*
 * Manages job execution database files (.db) and their JSON job-info summaries in workspace
 * storage, with "Execution" holding history and "Preview" holding temporary runs. New databases
 * are built in a temporary folder obtained from the global transient storage provider.
 * CommitToHistory uploads the database file and its info JSON into the folder for the chosen
 * storage type, then signals completion through the customer event service. Reading goes the other
 * way: GetJobExecutionDatabase copies a stored .db into a caller-supplied session folder and opens
 * it there, while the byte-array methods return the stored file either raw or wrapped in a zip.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;

using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

[Serializable]
public class JobHistoryDatabaseRepositoryService : IJobHistoryDatabaseRepositoryService
{
    private readonly IWorkspaceLocator _workspaceLocator;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly ISettingsRepositoryService _settingsService;
    private readonly ITransientStorageProvider _transientStorageProvider;
    private readonly ICustomerEventService _customerEventService;
    private readonly ILogger _logger;

    public JobHistoryDatabaseRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService,ISettingsRepositoryService settingsService,IGlobalTransientStorageProvider transientStorageProvider, ICustomerEventService customerEventService,ILogger<IJobHistoryDatabaseRepositoryService>?logger = null)
    {
        _workspaceLocator = workspaceLocator;
        _repositoryStorageService = repositoryStorageService;
        _settingsService = settingsService;
        _transientStorageProvider = transientStorageProvider;
        _customerEventService = customerEventService;
        _logger = logger.GetLoggerOrDefault<IJobHistoryDatabaseRepositoryService>();
        _logger.LogConstruction(this);
    }

    /// <summary>
    /// Maps a storage type to its workspace folder. Any enum value other than History or Temporary
    /// throws.
    /// </summary>
    private string GetStorageFolder(JobDatabaseStorageType storageType)
    {
        if (storageType == JobDatabaseStorageType.History)
        {
            return "Segments/" + _workspaceLocator.GetWorkspaceId() + "/Execution";
        }

        if (storageType == JobDatabaseStorageType.Temporary)
        {
            return "Segments/" + _workspaceLocator.GetWorkspaceId() + "/Preview";
        }
        
        throw new Exception("Invalid storage type");
    }
    
    /// <summary>
    /// Removes the whole Preview folder for the workspace. Any exception from the delete is
    /// swallowed, and the debug line is written only when the delete returned normally.
    /// </summary>
    public void Cleanup()
    {
        _logger.LogCall(this);
        try
        {
            _repositoryStorageService.DeleteFolder("Segments/" + _workspaceLocator.GetWorkspaceId() + "/Preview");
            _logger.LogDebug("Local storage folder 'Preview' deleted");
        }
        catch (Exception)
        {
            /* Do nothing */
        }
    }
    
    /// <summary>
    /// The returned database works on a file inside disposableSessionFolder, so the caller must
    /// keep that folder alive for as long as the database is in use.
    /// </summary>
    public IJobExecutionDatabase GetJobExecutionDatabase(string executionId, IDisposableSessionFolder disposableSessionFolder, JobDatabaseStorageType storageType)
    {
        _logger.LogCall(this, new()
        {
            { "executionId", executionId },
            { "storageType", storageType.ToString() }
        });

        // The local copy is named after the execution id; for example, execution "abc" becomes
        // "abc.db" in the session folder.
        var dbFile = disposableSessionFolder.GetFullFilePath(executionId + ".db");
        
        _repositoryStorageService.WriteToFile(GetStorageFolder(storageType) + "/" + executionId + ".db",dbFile);
        
        // Compression is read from the current settings each time a database is opened.
        return new SqlLiteJobExecutionDatabase(executionId, disposableSessionFolder, _logger)
        {
            EnableCompression = _settingsService.GetSettings().EnableDatabaseCompression
        };
    }
    
    public void DeletePreviewJobExecutionDatabase(string executionId)
    {
        _logger.LogCall(this, new()
        {
            { "executionId", executionId }
        });
        
        // Removes both the preview database and its info JSON, which are the two files
        // CommitToHistory writes for a Temporary run.
        var folder = GetStorageFolder(JobDatabaseStorageType.Temporary);
        _repositoryStorageService.DeleteItem(folder + "/" + executionId + ".db");
        _repositoryStorageService.DeleteItem(folder + "/" + executionId + ".json");
    }

    
    public SaveJobInfoEntry GetJobInfoFromDatabase(string executionId)
    {
        _logger.LogCall(this, new()
        {
            { "executionId", executionId }
        });
        
        // The temporary folder is disposed when this method returns, so the job info has to be
        // read from the downloaded copy before then.
        using var disposableSessionFolder = _transientStorageProvider.GetTemporaryFolder();
        var jobDatabase = GetJobExecutionDatabase(executionId, disposableSessionFolder,JobDatabaseStorageType.History);
        return jobDatabase.GetJobInfo();
    }

    
    public void CommitToHistory(string executionId, IJobExecutionDatabase jobDatabase, JobDatabaseStorageType storageType)
    {
        _logger.LogCall(this, new()
        {
            { "executionId", executionId },
            { "storageType", storageType.ToString() }
        });
        
        var folder = GetStorageFolder(storageType);
        // The info is read before the upload, and the same object is then saved as the .json
        // companion file.
        var info = jobDatabase.GetJobInfo();
        // The database file is opened read-only, and the stream is closed before the JSON is
        // written and completion is issued.
        using (var fileStream = new FileStream(jobDatabase.DatabaseFile, FileMode.Open, FileAccess.Read))
        {
            _repositoryStorageService.SetItem(folder + "/" + executionId + ".db",fileStream);
        }
        _repositoryStorageService.SetItem(folder + "/" + executionId + ".json",info);

        // Completion is signalled only after both the .db and .json items have been stored.
        _customerEventService.IssueComplete(_workspaceLocator.GetWorkspaceId(), executionId);
     }
    public byte[] GetJobExecutionDatabaseFile(string executionId, JobDatabaseStorageType storageType)
    {
        _logger.LogCall(this, new()
        {
            { "executionId", executionId },
            { "storageType", storageType.ToString() }
        });

        using var streamFactory = new StreamFactory();
        // Reads the stored .db through a stream and returns its full contents. The stream factory
        // is disposed when the method returns.
        return _repositoryStorageService.GetItemAsStream(GetStorageFolder(storageType) + "/" + executionId + ".db", streamFactory).ToBytes();
    }

    /// <summary>
    /// Builds an in-memory zip that holds a single entry, "{executionId}.db", containing the stored
    /// database bytes.
    /// </summary>
    public byte[] GetJobExecutionDatabaseFileAsZip(string executionId, JobDatabaseStorageType storageType)
    {
        var asFile = GetJobExecutionDatabaseFile(executionId, storageType);
        var name = executionId + ".db";

        var input = new MemoryStream(asFile);
        var output = new MemoryStream();
        // leaveOpen is true, so disposing the archive finishes writing the zip into output without
        // closing it, and output can still be read by ToArray afterwards.
        using (var archive = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            archive.ZipStream(name, input);
        }

        output.Flush();
        output.Seek(0, SeekOrigin.Begin);
        return output.ToArray();
    }
    
    public IJobExecutionDatabase CreateJobExecutionDatabase(string executionId, JobDatabaseStorageType storageType)
    {
        _logger.LogCall(this, new()
        {
            { "executionId", executionId },
            { "storageType", storageType.ToString() }
        });
        // The temporary folder is handed to the new database and is not disposed in this method.
        var temporaryFolder = _transientStorageProvider.GetTemporaryFolder();
        return new SqlLiteJobExecutionDatabase(executionId,temporaryFolder, _logger);
    }

    /// <summary>
    /// Records a run that failed before it could produce its own history, for example a job that
    /// could not start, as a complete history entry with a new execution id.
    /// </summary>
    public async Task RecordJobFailure(string name, string description, string? scheduleId, InvocationMethodEnum invocationMethod, Exception runError)
    {
        var executionId = Utility.CreateId();
        var jobDatabase = CreateJobExecutionDatabase(executionId, JobDatabaseStorageType.History);
        // All log items are written between BeginLogConsumer and the awaited EndLogConsumer, and
        // the commit runs only after that await has completed.
        jobDatabase.BeginLogConsumer();
        var logger = jobDatabase.GetLogger();
        // The entry is marked Rejected and unsuccessful, and it carries only the exception
        // message. All three times are set to now, with zero elapsed time.
        var info = new SaveJobInfoEntry()
        {
            SourceJobId = null,
            Name = name,
            ExecutionId = executionId,
            JobInfoMode = JobInfoModeEnum.None,
            InvocationMethod = invocationMethod,
            ScheduleId = scheduleId,
            Created = DateTime.Now,
            StateEnum = JobStatusStateEnum.Rejected,
            StartTime = DateTime.Now,
            EndTime = DateTime.Now,
            Success = false,
            Warnings = false,
            Elapsed = TimeSpan.Zero,
            ErrorDetails = new()
            {
                runError.Message
            }
        };
        logger.LogItem("", "jobinfo.json", info);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Job Execution Failed '{name}'");
        sb.AppendLine(description);
        // The log report adds the full error details from Utility.MakeErrorDetails after the job
        // name and the description.
        sb.AppendLine(Utility.MakeErrorDetails(runError));
        logger.LogItem("", "logreport.txt", sb.ToString(), overwrite:true);
        
        await jobDatabase.EndLogConsumer();
        CommitToHistory(executionId,jobDatabase,JobDatabaseStorageType.History);
        // The database is disposed only after CommitToHistory has uploaded its file.
        jobDatabase?.SafeDispose();
    }
}
