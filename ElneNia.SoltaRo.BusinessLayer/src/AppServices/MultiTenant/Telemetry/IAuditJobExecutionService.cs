/*
 * Declares job execution audit calls: only BeginEntry takes execution and customer ids; updates
 * take a job configuration and nullable remote state.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry
{
    public interface IAuditJobExecutionService
    {
        Task BeginEntry(string executionId, string customerId);

        Task UpdateEntry(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState? remoteJobInfo);

        Task CommitFinalEntry();

        Task CommitFatalError(Exception exception);
    }
}
