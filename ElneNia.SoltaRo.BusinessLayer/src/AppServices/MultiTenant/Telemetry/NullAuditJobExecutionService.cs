/*
 * Implements the job execution audit interface with methods that do nothing and return
 * already-completed tasks. Code that depends on the interface can therefore run without writing
 * any audit rows.
 */
using System;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry
{
    public class NullAuditJobExecutionService : IAuditJobExecutionService
    {
        /// <summary>
        /// Nothing is created or stored, and the ids are ignored.
        /// </summary>
        public Task BeginEntry(string executionId, string customerId)
        {
            return Task.CompletedTask;
        }

        public Task UpdateEntry(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState remoteJobInfo)
        {
            return Task.CompletedTask;
        }

        public Task CommitFinalEntry()
        {
            return Task.CompletedTask;
        }

        public Task CommitFatalError(Exception exception)
        {
            return Task.CompletedTask;
        }
    }
}
