/*
 * Opens a job execution database by execution id and storage type, and deletes one by execution id
 * alone.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IUserJobExecutionDatabaseProvider
{
    IJobExecutionDatabase GetJobExecutionDatabase(string executionId, Model.JobDatabaseStorageType storageType);
    void DeleteJobExecutionDatabase(string executionId);
}
