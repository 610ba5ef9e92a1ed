/*
 * Subscribes in its constructor to the customer event service's status events and keeps JobList in
 * step with them, matching jobs by execution id. Every handler ends in Changed, which recomputes
 * IsRunning and then raises OnUpdate outside the lock. Dispose detaches the same handlers; until
 * it is called, the event service holds a reference to this monitor.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner
{
    /// <summary>
    /// Keeps the list of queued and running jobs from the customer event service's messages:
    /// PENDING and LOADING add a job, STATUS updates it (whole or by delta), COMPLETE removes it.
    /// A cancel removes a job that has not started yet, since no runner will report on it.
    /// </summary>
    public class JobExecutionMonitor : IJobExecutionMonitor
    {
        private readonly ICustomerEventService _customerEventService;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards the reads and writes of JobList and IsRunning made in this class.
        /// ObservableCollection has no locking of its own.
        /// </summary>
        private readonly object _lock = new();

        public JobExecutionMonitor(ICustomerEventService customerEventService, ILogger<IJobExecutionMonitor>? logger = null)
        {
            _customerEventService = customerEventService;
            _logger = logger.GetLoggerOrDefault<IJobExecutionMonitor>();

            _customerEventService.OnStatusPending += OnStatusPending;
            _customerEventService.OnStatusLoading += OnStatusLoading;
            _customerEventService.OnStatusUpdate += OnStatusUpdate;
            _customerEventService.OnStatusComplete += OnStatusComplete;
            _customerEventService.OnStatusCancel += OnStatusCancel;
        }

        public event Action? OnUpdate;

        public string? RunningMessage { get; set; }

        public bool IsRunning { get; set; }

        public ObservableCollection<RunningJobViewModel> JobList { get; } = new();

        public Task Cancel(string workspaceId, string executionId)
        {
            _logger.LogDebug($"JobExecutionMonitor issued CANCEL for job '{executionId}'");
            // Only asks the event service to cancel. The job leaves JobList when a cancel or
            // complete event arrives for it.
            return _customerEventService.IssueCancel(workspaceId, executionId);
        }

        public RunningJobViewModel? GetStatusForJobId(string executionId)
        {
            lock (_lock)
                return JobList.FirstOrDefault(x => x.ExecutionId == executionId);
        }

        /// <summary>
        /// Callers must already hold _lock. The lookup uses ExecutionId alone, so workspaceId and
        /// name matter only when a new job is created.
        /// </summary>
        private RunningJobViewModel GetOrAdd(string workspaceId, string executionId, string? name)
        {
            var job = JobList.FirstOrDefault(x => x.ExecutionId == executionId);
            if (job == null)
            {
                job = new RunningJobViewModel(workspaceId, executionId, name);
                JobList.Add(job);
            }
            return job;
        }

        private void OnStatusPending(string workspaceId, string executionId, string name)
        {
            lock (_lock)
                GetOrAdd(workspaceId, executionId, name);
            Changed();
        }

        private void OnStatusLoading(string workspaceId, string executionId, string name)
        {
            // A loading event for an unknown id adds the job and sets its status in one step.
            lock (_lock)
                GetOrAdd(workspaceId, executionId, name).Status = "Loading";
            Changed();
        }

        private void OnStatusUpdate(string workspaceId, string executionId, RemoteJobInfoState? remoteJobInfoState)
        {
            // A null state is dropped without raising OnUpdate.
            if (remoteJobInfoState == null)
                return;
            lock (_lock)
                GetOrAdd(workspaceId, executionId, remoteJobInfoState.Name).Update(remoteJobInfoState);
            Changed();
        }

        private void OnStatusComplete(string workspaceId, string executionId, string name)
        {
            lock (_lock)
            {
                var job = JobList.FirstOrDefault(x => x.ExecutionId == executionId);
                if (job != null)
                    JobList.Remove(job);
            }
            Changed();
        }

        private void OnStatusCancel(string workspaceId, string executionId, string name)
        {
            lock (_lock)
            {
                var job = JobList.FirstOrDefault(x => x.ExecutionId == executionId);
                // A job whose status is anything other than "Pending" stays in the list until a
                // complete event removes it.
                if (job != null && job.Status == "Pending")
                    JobList.Remove(job);
            }
            Changed();
        }

        private void Changed()
        {
            // IsRunning turns false once the last job is removed, for example after a complete
            // event for the only job in the list.
            lock (_lock)
                IsRunning = JobList.Any();
            // Raised outside the lock, so subscriber code never runs while _lock is held.
            OnUpdate?.Invoke();
        }

        public void Dispose()
        {
            // Handlers are detached with the same method groups used to attach them.
            _customerEventService.OnStatusPending -= OnStatusPending;
            _customerEventService.OnStatusLoading -= OnStatusLoading;
            _customerEventService.OnStatusUpdate -= OnStatusUpdate;
            _customerEventService.OnStatusComplete -= OnStatusComplete;
            _customerEventService.OnStatusCancel -= OnStatusCancel;
        }
    }
}
