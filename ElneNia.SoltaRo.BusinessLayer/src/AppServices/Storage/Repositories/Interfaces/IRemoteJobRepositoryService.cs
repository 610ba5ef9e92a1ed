/*
 * Stores job info configurations keyed by remote id, with write, read, delete and a Cleanup pass.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IRemoteJobRepositoryService
{
    void WriteJobEntry(JobInfoConfiguration jobInfoConfiguration);
    JobInfoConfiguration GetJobEntry(string remoteId);
    void DeleteJobEntry(string remoteId);
    void Cleanup();
}
