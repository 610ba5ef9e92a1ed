/*
 * Runs one remotely queued job end to end. It reads and removes the job entry, opens or creates an
 * execution database, routes logging into it, and hands the work to the executor as either a
 * report release or a runtime job. While the job runs, a timer pushes status snapshots to the
 * customer event service, and a cancel handler scoped to this job's workspace and execution id
 * cancels the live state. Afterwards the log consumer is ended and the database is committed and
 * disposed. In QA test mode the committed output is also compared with a baseline, and the results
 * are committed again.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Compare;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.Utils.Static;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;

public class JobRunner : IJobRunner
{
    private readonly ICustomerEventService _customerEventService;
    private readonly ILogger _processLogger;
    private readonly IGlobalTransientStorageProvider _globalTransientStorageProvider;
    private readonly IJobHistoryDatabaseRepositoryService _jobHistoryDatabaseRepositoryService;
    private readonly IRemoteJobRepositoryService _remoteJobRepositoryService;
    private readonly IBaselineService _baselineService;
    private readonly IJobExecutor _jobExecutor;

    public JobRunner(
        ICustomerEventService customerEventService,
        IGlobalTransientStorageProvider globalTransientStorageProvider,
        IJobHistoryDatabaseRepositoryService jobHistoryDatabaseRepositoryService,
        IRemoteJobRepositoryService remoteJobRepositoryService,
        IBaselineService baselineService,
        IJobExecutor jobExecutor,
        ILogger processLogger)
    {
        _customerEventService = customerEventService;
        _processLogger = processLogger;
        _globalTransientStorageProvider = globalTransientStorageProvider;
        _jobHistoryDatabaseRepositoryService = jobHistoryDatabaseRepositoryService;
        _remoteJobRepositoryService = remoteJobRepositoryService;
        _baselineService = baselineService;
        _jobExecutor = jobExecutor;
    }

    public async Task Run(string remoteExecutionId, string instanceName, int maxThreads)
    {
        _processLogger.LogDebug($"JobRunner.Run for executionId '{remoteExecutionId}'");
        // The entry is removed right after it is read, so from here on the job configuration
        // exists only in this call.
        var jobInfoConfiguration = _remoteJobRepositoryService.GetJobEntry(remoteExecutionId);
        _remoteJobRepositoryService.DeleteJobEntry(remoteExecutionId);

        // The same storage mode is used for the commit in the outer finally, so a test run is
        // never written to history storage by that commit.
        var storageMode = jobInfoConfiguration.TestMode ? JobDatabaseStorageType.Test : JobDatabaseStorageType.History;
        _processLogger.LogDebug($"StorageMode={storageMode.ToString()}");
        IDisposableSessionFolder? disposableSessionFolder = null;
        IJobExecutionDatabase jobDatabase;
        // History mode reopens an existing execution database inside a temporary session folder.
        // Other modes create a fresh database. The folder is disposed only after the database in
        // the outer finally.
        if (jobInfoConfiguration.JobInfoMode == JobInfoModeEnum.History)
        {
            disposableSessionFolder = _globalTransientStorageProvider.GetTemporaryFolder();
            jobDatabase = _jobHistoryDatabaseRepositoryService.GetJobExecutionDatabase(jobInfoConfiguration.ExecutionId, disposableSessionFolder, storageMode);
        }
        else
        {
            jobDatabase = _jobHistoryDatabaseRepositoryService.CreateJobExecutionDatabase(jobInfoConfiguration.ExecutionId, storageMode);
        }
        jobDatabase.VerboseLogging = jobInfoConfiguration.VerboseLogging;
        jobDatabase.TraceLogging = jobInfoConfiguration.TraceLogging;
        // The log consumer is started before the try so that the outer finally can always end it,
        // even when setup below throws.
        jobDatabase.BeginLogConsumer();

        try
        {
            jobInfoConfiguration.SetUniqueName();

            var jobState = new LiveJobInfoState(jobInfoConfiguration.ExecutionId, jobInfoConfiguration.Name, instanceName);
            // The step count is the larger of the two job lists, with a null list counted as 0.
            var maxItems = Math.Max(jobInfoConfiguration.HistoryJobs?.Count ?? 0, jobInfoConfiguration.RuntimeJobs?.Count ?? 0);
            jobState.SetRunning(jobInfoConfiguration.GetStatusModels());
            _processLogger.LogDebug($"Running: {jobInfoConfiguration.Name}");

            // The interval is in milliseconds and grows with job size. For example, 50 steps gives
            // 1400, 500 gives 5000, and 5000 gives 10000.
            var progressUpdateTimerDueDuration = maxItems < 100 ? 1400 : maxItems < 1000 ? 5000 : 10000;
            var progressUpdateTimer = new System.Timers.Timer(progressUpdateTimerDueDuration);
            
            var logger = jobDatabase.GetLogger();
            // While the job runs, the job database logger becomes the process logger's inner
            // logger. The outer finally clears it before the log consumer ends.
            if(_processLogger is ArchiveLoggerWrapper logConsumer)
                logConsumer.SetInnerLogger(logger);

            logger.LogInformation($"Log for {jobInfoConfiguration.Name} - Version: {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}");
            logger.LogInformation($"Instance Name: {instanceName}");
            logger.LogInformation($"Environment: {jobInfoConfiguration.WorkspaceId}");
            logger.LogInformation($"RemoteExecutionId: {remoteExecutionId}");
            logger.LogInformation($"Step Count: {maxItems}");
            logger.LogInformation($"Update Interval: {progressUpdateTimerDueDuration}");
             // Cancel events arrive for every job, so this handler ignores any whose workspace or
             // execution id differs from this job. It is unsubscribed in the inner finally.
             void HandleStatusCancel(string workspaceId, string executionId, string name)
            {
                if (workspaceId != jobInfoConfiguration.WorkspaceId)
                    return;
                if (executionId != jobInfoConfiguration.ExecutionId)
                    return;
                
                _processLogger.LogDebug($"OnPremJobRunnerHost received CANCEL for job '{executionId}' with name '{jobInfoConfiguration.Name}'");
                jobState.Cancel();
            }
            _customerEventService.OnStatusCancel += HandleStatusCancel;

            RemoteJobInfoState? previousRemoteJobInfoState = null;
            // The counter makes every tenth tick send a full snapshot. Tick 1 leaves it at 9 with
            // no previous snapshot, so the snapshot is full. Ticks 2 to 9 leave it at 8 down to 1,
            // so those snapshots are trimmed to a delta. Tick 10 reaches 0, sends a full snapshot
            // and resets the counter to 10.
            var statusCounter = 10;
            
            // The handler reads the timer through null-conditional calls because the variable is
            // set to null once the job has finished.
            progressUpdateTimer.Elapsed += async (sender, args) =>
            {
                if (_customerEventService == null)
                    return;
                try
                {
                    // The timer is paused while a snapshot is built and sent, so ticks never
                    // overlap during the await. The finally restarts it whether or not sending
                    // succeeded.
                    progressUpdateTimer?.Stop();

                    var currentRemoteJobInfoState = new RemoteJobInfoState(jobState);
                    _processLogger.LogDebug($"{jobInfoConfiguration.Name} status - {currentRemoteJobInfoState.Status}");
                    statusCounter--;
                    if (previousRemoteJobInfoState != null && statusCounter > 0)
                    {
                        // The snapshot is trimmed against the previous one in place.
                        currentRemoteJobInfoState.TrimToDelta(previousRemoteJobInfoState);
                    }
                    
                    if (statusCounter <= 0)
                    {
                        statusCounter = 10;
                    }
                    
                    // The stored snapshot is the one just trimmed, so the next delta is taken
                    // against it.
                    previousRemoteJobInfoState = currentRemoteJobInfoState;
                    
                    await _customerEventService.IssueStatus(jobInfoConfiguration, currentRemoteJobInfoState);
                }
                catch (Exception ex)
                {
                    // Errors are logged to the job log and swallowed, so a failed status push does
                    // not end the job. The finally still restarts the timer.
                    logger.LogError(ex, "Error occurred in progressUpdateTimer.Elapsed");
                }
                finally
                {
                    progressUpdateTimer?.Start();
                }
            };
            progressUpdateTimer.Start();

            try
            {
                logger.LogDebug($"Starting job: {jobInfoConfiguration.Name}");
                // Both paths receive the same live state, database, job logger and thread cap.
                // Only the executor method differs by mode.
                if (jobInfoConfiguration.JobInfoMode == JobInfoModeEnum.History)
                {
                    _processLogger.LogDebug($"Release Reports for '{jobInfoConfiguration.Name}'");
                    await _jobExecutor.ReleaseReports(jobInfoConfiguration, jobState, jobDatabase, logger, maxThreads);
                }
                else
                {
                    _processLogger.LogDebug($"Execute Runtime Job for '{jobInfoConfiguration.Name}'");
                    await _jobExecutor.ExecuteRuntimeJob(jobInfoConfiguration, jobState, jobDatabase, logger, maxThreads);
                }
            }
            catch (Exception ex2)
            {
                // Executor failures are logged to both the process log and the job log and are not
                // rethrown. The final status, commit and QA comparison therefore still run.
                _processLogger.LogError(ex2, "EPIC ERROR in RunJob");
                logger.LogError(ex2, "EPIC ERROR in RunJob");
            }
            finally
            {
                // This cleanup runs whatever the outcome. Cancel events stop reaching this job,
                // and the state is marked complete before the final status is built from it.
                _customerEventService.OnStatusCancel -= HandleStatusCancel;
                _processLogger.LogDebug($"Complete for '{jobInfoConfiguration.Name}'");
                jobState.SetComplete();
            }

            // Periodic snapshots are stopped before the final status, which is always a full,
            // untrimmed snapshot.
            progressUpdateTimer.Stop();
            progressUpdateTimer.SafeDispose();
            progressUpdateTimer = null;

            _processLogger.LogDebug($"OnPremJobRunnerHost issued FINAL STATUS for job '{jobInfoConfiguration.ExecutionId}' with name '{jobInfoConfiguration.Name}'");
            await _customerEventService.IssueStatus(jobInfoConfiguration, new RemoteJobInfoState(jobState));
            logger.LogInformation("Job Complete");
            logger.LogInformation(jobState.Status);
            logger.LogInformation("Graceful Exit");
        }
        finally
        {
            // The steps are ordered. The inner logger is detached and the log consumer is awaited
            // before the commit, and the database is disposed only after it has been committed.
            if(_processLogger is ArchiveLoggerWrapper logConsumer2)
                logConsumer2.SetInnerLogger(null);

            await jobDatabase.EndLogConsumer();

            _jobHistoryDatabaseRepositoryService.CommitToHistory(jobInfoConfiguration.ExecutionId, jobDatabase, storageMode);
            _processLogger.LogDebug($"OnPremJobRunnerHost issued COMPLETE for job '{jobInfoConfiguration.ExecutionId}' with name '{jobInfoConfiguration.Name}'");
            _processLogger.LogDebug($"'{jobInfoConfiguration.Name}' saved to {jobInfoConfiguration.ExecutionId} in '{storageMode.ToString()}' storage");

            jobDatabase?.SafeDispose();
            disposableSessionFolder?.SafeDispose();

            // In QA test mode, a baseline can first be created or updated from this execution
            // under the source job id. The committed history copy is then reopened in a new
            // temporary folder and compared with that job's baseline.
            if (jobInfoConfiguration.QATestMode)
            {
                if (jobInfoConfiguration.QACreateBaseline)
                {
                    _baselineService.CreateOrUpdateBaseline(jobInfoConfiguration.ExecutionId, jobInfoConfiguration.SourceJobId);
                }

                using (var tempTraceGenerationFolder = _globalTransientStorageProvider.GetTemporaryFolder())
                {
                    // The output is read back from history storage, whatever storage mode the run
                    // itself used.
                    using (var traceJobOutputDatabase = _jobHistoryDatabaseRepositoryService.GetJobExecutionDatabase(jobInfoConfiguration.ExecutionId, tempTraceGenerationFolder, JobDatabaseStorageType.History))
                    {
                        using (var baselineItem = _baselineService.GetBaselineItem(jobInfoConfiguration.SourceJobId))
                        {
                            if (traceJobOutputDatabase != null && baselineItem != null)
                            {
                                var jobInfoEntry = traceJobOutputDatabase.GetJobInfo();
                                var compareResult = HistoryCompareService.Compare(baselineItem, traceJobOutputDatabase);

                                // The pass or fail filter and the message are written into the job
                                // info, which is saved back as jobinfo.json below.
                                jobInfoEntry.TestStatusFilter = compareResult.Pass ? "Pass" : "Fail";
                                if (compareResult.Pass)
                                {
                                    jobInfoEntry.TestStatusMessage = $"{compareResult.Checks.Count} Checks Passed";
                                }
                                else
                                {
                                    // For example, 8 checks with 6 passing gives "6/8 Checks
                                    // Passed. 2 Failures".
                                    jobInfoEntry.TestStatusMessage = $"{compareResult.Checks.Count(x => x.Pass)}/{compareResult.Checks.Count} Checks Passed. {compareResult.Checks.Count(x => !x.Pass)} Failures";
                                }

                                traceJobOutputDatabase.UpdateFile("", "test_results.json", compareResult);
                                traceJobOutputDatabase.UpdateFile("", "jobinfo.json", jobInfoEntry);
                            }

                            // The reopened database is committed inside the using blocks, before
                            // the folder and database are disposed.
                            _jobHistoryDatabaseRepositoryService.CommitToHistory(jobInfoConfiguration.ExecutionId, traceJobOutputDatabase, JobDatabaseStorageType.History);
                        }
                    }
                }
            }
        }
    }
}
