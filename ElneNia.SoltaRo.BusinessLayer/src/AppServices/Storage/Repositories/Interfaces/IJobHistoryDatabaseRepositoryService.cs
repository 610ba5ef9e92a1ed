/*
 * Manages one job database per execution, keyed by execution id and a JobDatabaseStorageType.
 */
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IJobHistoryDatabaseRepositoryService
{
    /// <summary>
    /// Creation and commit are separate steps: a database is created for an execution id and
    /// storage type, then passed back to CommitToHistory.
    /// </summary>
    IJobExecutionDatabase CreateJobExecutionDatabase(string executionId, JobDatabaseStorageType storageType);
    void CommitToHistory(string executionId, IJobExecutionDatabase jobDatabase, JobDatabaseStorageType storageType);
    /// <summary>
    /// Returns the stored database of one execution either as raw file bytes or as a zipped copy.
    /// </summary>
    byte[] GetJobExecutionDatabaseFile(string executionId, JobDatabaseStorageType storageType);
    byte[] GetJobExecutionDatabaseFileAsZip(string executionId, JobDatabaseStorageType storageType);
    /// <summary>
    /// Opening a database requires an IDisposableSessionFolder supplied by the caller.
    /// </summary>
    IJobExecutionDatabase GetJobExecutionDatabase(string executionId, IDisposableSessionFolder disposableSessionFolder,
        JobDatabaseStorageType storageType);
    void DeletePreviewJobExecutionDatabase(string executionId);
    SaveJobInfoEntry GetJobInfoFromDatabase(string executionId);
    /// <summary>
    /// Records a failed run from name, description, schedule id, invocation method and exception;
    /// no execution database is passed in.
    /// </summary>
    Task RecordJobFailure(string name, string description, string scheduleId, InvocationMethodEnum invocationMethod,
        System.Exception runError);
    void Cleanup();
}
