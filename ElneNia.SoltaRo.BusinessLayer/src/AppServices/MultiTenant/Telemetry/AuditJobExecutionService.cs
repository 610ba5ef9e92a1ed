/*
 * Keeps one job execution's audit row up to date. BeginEntry asks the data service to create the
 * row and stores the id it returns. UpdateEntry caches the latest configuration and remote state
 * and writes them as a running entry. CommitFinalEntry and CommitFatalError rewrite the cached
 * state as complete, with Success or Failure status, and then clear the id. All writes go through
 * UpdateEntryInternal, which derives caller type, running state, end date and step counts; calls
 * made while no id is stored return early.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry
{
    public class AuditJobExecutionService : IAuditJobExecutionService
    {
        private readonly IApplicationDataService _dataService;
        private readonly ILogger<IAuditJobExecutionService> _logger;
        /// <summary>
        /// Holds the id returned by CreateAuditJobExecution, not the one passed in; null means no
        /// entry is open. The two fields below cache the last state given to UpdateEntry, and the
        /// commit methods reuse it.
        /// </summary>
        private string _executionId;
        private RemoteJobInfoState _remoteJobInfo;
        private JobInfoConfiguration _jobInfoConfiguration;

        public AuditJobExecutionService(IApplicationDataService dataService, ILogger<IAuditJobExecutionService> logger)
        {
            _dataService = dataService;
            _logger = logger;
        }

        public async Task BeginEntry(string executionId, string customerId)
        {
            try
            {
                // If the create call throws, the field keeps its earlier value, which is null
                // unless an earlier entry was left uncommitted.
                _executionId = await _dataService.CreateAuditJobExecution(executionId, customerId);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to create audit for execution id '{executionId}'.");
            }
        }

        public async Task UpdateEntry(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState remoteJobInfo)
        {
            try
            {
                if (_executionId == null) return;
                _jobInfoConfiguration = jobInfoConfiguration;
                _remoteJobInfo = remoteJobInfo;
                await UpdateEntryInternal(_jobInfoConfiguration, _remoteJobInfo, AuditJobExecutionStatusEnum.None, null);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to update audit session entry for execution id '{_executionId}'.");
            }
        }

        public async Task CommitFinalEntry()
        {
            try
            {
                if (_executionId == null) return;
                await UpdateEntryInternal(_jobInfoConfiguration, _remoteJobInfo, AuditJobExecutionStatusEnum.Success, null);
                // UpdateEntryInternal logs its own errors and returns normally, so the id is
                // cleared even when the final write fails. A commit made before any UpdateEntry
                // passes null cached values, and that failure is logged the same way.
                _executionId = null;
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to update audit session entry for execution id '{_executionId}'.");
            }
        }

        public async Task CommitFatalError(Exception exception)
        {
                        try
            {
                if (_executionId == null) return;
                await UpdateEntryInternal(_jobInfoConfiguration, _remoteJobInfo, AuditJobExecutionStatusEnum.Failure, exception);
                _executionId = null;
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to update audit session entry for execution id '{_executionId}'.");
            }
        }

        private async Task UpdateEntryInternal(JobInfoConfiguration jobInfoConfiguration, RemoteJobInfoState remoteJobInfo, AuditJobExecutionStatusEnum executionStatus, Exception exception)
        {
            try
            {
                if (_executionId == null) return;
                _jobInfoConfiguration = jobInfoConfiguration;
                _remoteJobInfo = remoteJobInfo;

                // The caller type comes from ScheduleId. An empty or null ScheduleId gives Manual
                // with caller name "", while ScheduleId "S1" gives ScheduledJob with caller name
                // "S1".
                var callerTypeId = string.IsNullOrEmpty(jobInfoConfiguration.ScheduleId) ? AuditJobExecutionCallerTypesEnum.Manual : AuditJobExecutionCallerTypesEnum.ScheduledJob;
                var callerName = string.IsNullOrEmpty(jobInfoConfiguration.ScheduleId) ? "" : jobInfoConfiguration.ScheduleId;
                // Status None means the job is still running: it gets the Running text and a null
                // end date. Success or Failure gives Complete and the current local time,
                // converted to DateTimeOffset, as the end date.
                var runningState = executionStatus == AuditJobExecutionStatusEnum.None ? AuditJobExecutionRunningStateEnum.Running.ToString() : AuditJobExecutionRunningStateEnum.Complete.ToString();
                var endDate = executionStatus == AuditJobExecutionStatusEnum.None ? (DateTimeOffset?)null : DateTime.Now;
                var jobStatus = remoteJobInfo.Status;
                var jobCount = remoteJobInfo.JobStepStatusList.Count;
                // Only completed steps are counted as successes or failures. For example, steps
                // [complete+success, complete+failed, incomplete] give jobCount 3, successCount 1
                // and failureCount 1.
                var successCount = remoteJobInfo.JobStepStatusList.Count(x => x.IsComplete && x.Success);
                var failureCount = remoteJobInfo.JobStepStatusList.Count(x => x.IsComplete && !x.Success);
                // Error details are built only when an exception is passed, which among the
                // callers here happens only from CommitFatalError.
                await _dataService.UpdateAuditJobExecution(_executionId, callerTypeId, callerName, jobInfoConfiguration.Name, endDate, runningState, executionStatus.ToString(), jobStatus,
                    jobCount, successCount, failureCount, exception == null ? null : Utility.MakeErrorDetails(exception));
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, $"Failed to update audit session entry for execution id '{_executionId}'.");
            }
        }
    }
}
