using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.History;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.Utils.Static;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;

/// <summary>
/// One runtime job of a job's test preview, with the debug flags it was created with. Generating
/// it runs the runtime job as a test run held for delivery: its outputs and distribution details
/// are written to a test database and nothing is sent.
/// </summary>
public class TestPreviewJob : IDisposable
{
    private ICustomerEventService _customerEventService;
    private IUserJobExecutionDatabaseProvider _userJobExecutionDatabaseProvider;
    private IExecutionRunner _runner;
    private TaskCompletionSource<bool> _complete;

    public RuntimeJobV5 RuntimeJob { get; private set; }
    public bool DebugVerbose { get; }
    public bool DebugTrace { get; }
    protected ILogger Logger { get; }

    public string ExecutionId { get; private set; }
    public string WorkspaceId { get; private set; }

    public string PreviewJobName => RuntimeJob?.NameForLogging ?? RuntimeJob?.Name;
    public string PreviewFileName => JobHistory?.JobResult?.OutputFiles?.FirstOrDefault();
    public string ContactName => RuntimeJob?.SaveContactModel?.Name;
    public List<RuntimeParameterValueV5> JobParameters => RuntimeJob?.Parameters ?? new List<RuntimeParameterValueV5>();

    public bool IsRunning { get; private set; }
    public bool IsGenerated => JobHistory is not null;
    public bool CanGenerate => RuntimeJob is not null && !IsRunning;
    public int Progress { get; private set; }
    public TimeSpan Elapsed { get; private set; }
    public string Status { get; private set; } = "Not Generated";

    public IJobExecutionDatabase JobExecutionDatabase { get; private set; }
    public RuntimeJobHistory JobHistory { get; private set; }
    public List<DistributionDetails> DistributionDetailsList { get; private set; }

    /// <summary>
    /// Raised when the preview job's progress changes.
    /// </summary>
    public event Action OnUpdate;

    public TestPreviewJob(RuntimeJobV5 runtimeJob, bool debugVerbose, bool debugTrace, ILogger logger)
    {
        RuntimeJob = runtimeJob;
        DebugVerbose = debugVerbose;
        DebugTrace = debugTrace;
        Logger = logger;
    }

    /// <summary>
    /// Runs the runtime job as a test run. With a pending job queue the run is queued and awaited
    /// through the customer events; otherwise its entry is written to the remote job store and a
    /// runner of the factory executes it here.
    /// </summary>
    public async Task GenerateTestData(IWorkspaceLocator workspaceLocator,
        IJobInfoFactory jobInfoFactory,
        IUserJobExecutionDatabaseProvider userJobExecutionDatabaseProvider,
        ICustomerEventService customerEventService,
        IRemoteExecutionRunnerFactory remoteExecutionRunnerFactory,
        IRemoteJobRepositoryService remoteJobRepositoryService,
        IPendingJobQueue pendingJobQueue)
    {
        if (!CanGenerate)
            return;

        ClearResults();
        _userJobExecutionDatabaseProvider = userJobExecutionDatabaseProvider;
        _customerEventService = customerEventService;

        var jobInfo = jobInfoFactory.CreateJobInfo(PreviewJobName, new List<RuntimeJobV5> { RuntimeJob }, InvocationMethodEnum.Preview);
        jobInfo.TestMode = true;
        jobInfo.HoldForDelivery = true;
        jobInfo.VerboseLogging = DebugVerbose;
        jobInfo.TraceLogging = DebugTrace;
        ExecutionId = jobInfo.ExecutionId;
        WorkspaceId = workspaceLocator.GetWorkspaceId();

        _complete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _customerEventService.OnStatusUpdate += OnStatusUpdate;
        _customerEventService.OnStatusComplete += OnStatusComplete;
        IsRunning = true;
        Status = "Pending";
        Progress = 0;
        Update();

        try
        {
            if (pendingJobQueue is not null)
            {
                pendingJobQueue.EnqueueJobInfo(jobInfo);
                await _complete.Task;
            }
            else
            {
                remoteJobRepositoryService.WriteJobEntry(jobInfo);
                _runner = remoteExecutionRunnerFactory.CreateInstance();
                await _runner.Execute(ExecutionId, WorkspaceId, RemoteRunnerExecutionModeEnum.Distribution, DebugVerbose);
            }

            LoadResults();
        }
        finally
        {
            _customerEventService.OnStatusUpdate -= OnStatusUpdate;
            _customerEventService.OnStatusComplete -= OnStatusComplete;
            _runner = null;
            IsRunning = false;
            Update();
        }
    }

    /// <summary>
    /// Asks the runner of this preview to stop; a run still waiting in the queue is dropped there
    /// and ends here at once.
    /// </summary>
    public async Task Cancel()
    {
        if (!IsRunning)
            return;

        var isPending = Status == "Pending";
        Status = "Cancelling";
        Update();
        _runner?.Cancel();
        await _customerEventService.IssueCancel(WorkspaceId, ExecutionId);
        if (isPending)
        {
            Status = "Cancelled";
            _complete?.TrySetResult(false);
        }
    }

    private void OnStatusUpdate(string workspaceId, string executionId, RemoteJobInfoState remoteJobInfoState)
    {
        if (executionId != ExecutionId || remoteJobInfoState is null)
            return;

        Progress = remoteJobInfoState.Progress;
        Elapsed = remoteJobInfoState.Elapsed;
        Status = remoteJobInfoState.Status;
        Update();
    }

    private void OnStatusComplete(string workspaceId, string executionId, string name)
    {
        if (executionId == ExecutionId)
            _complete?.TrySetResult(true);
    }

    /// <summary>
    /// Opens the run's test database and takes its runtime job, distribution details and status.
    /// A run that left no database (cancelled while pending) keeps the status it has.
    /// </summary>
    private void LoadResults()
    {
        if (Status == "Cancelled")
            return;

        JobExecutionDatabase = _userJobExecutionDatabaseProvider.GetJobExecutionDatabase(ExecutionId, JobDatabaseStorageType.Test);
        var jobInfo = JobExecutionDatabase.GetJobInfo();
        Status = jobInfo.Status;
        Elapsed = jobInfo.Elapsed;
        Progress = 100;
        JobHistory = JobExecutionDatabase.GetRuntimeJobHistory().FirstOrDefault();
        if (JobHistory is not null)
            DistributionDetailsList = JobExecutionDatabase.GetRuntimeJobDistributionDetails(JobHistory.EntryBasePath);
    }

    /// <summary>
    /// Drops the results of an earlier run, with its test database.
    /// </summary>
    private void ClearResults()
    {
        DistributionDetailsList?.ForEach(x => x.SafeDispose());
        DistributionDetailsList = null;
        JobHistory = null;
        JobExecutionDatabase?.SafeDispose();
        JobExecutionDatabase = null;
        if (ExecutionId is not null)
        {
            try
            {
                _userJobExecutionDatabaseProvider?.DeleteJobExecutionDatabase(ExecutionId);
            }
            catch (Exception e)
            {
                Logger?.LogWarning(e, "Unable to delete the preview database '{executionId}'", ExecutionId);
            }
        }
    }

    private void Update()
    {
        OnUpdate?.Invoke();
    }

    public void Dispose()
    {
        if (_customerEventService is not null)
        {
            _customerEventService.OnStatusUpdate -= OnStatusUpdate;
            _customerEventService.OnStatusComplete -= OnStatusComplete;
        }
        if (!IsRunning)
            ClearResults();
        OnUpdate = null;
        RuntimeJob = null;
    }
}
