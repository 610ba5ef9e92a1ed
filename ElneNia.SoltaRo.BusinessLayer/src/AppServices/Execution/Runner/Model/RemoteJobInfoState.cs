using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    /// <summary>
    /// A JSON snapshot of a running job's LiveJobInfoState, sent as a STATUS message through the
    /// customer event service. After TrimToDelta only the steps that changed since the previous
    /// snapshot travel; receivers merge them by step id (RunningJobViewModel.Update).
    /// </summary>
    public class RemoteJobInfoState
    {
        // The full step list stays on the sender, so the next delta compares against every step,
        // not only against those the previous message carried.
        [JsonIgnore]
        private List<RunningRuntimeJobViewModel> _allSteps = new();

        public RemoteJobInfoState()
        {
        }

        public RemoteJobInfoState(LiveJobInfoState jobState)
        {
            ExecutionId = jobState.ExecutionId;
            Name = jobState.Name;
            InstanceName = jobState.InstanceName;
            RunStateEnum = jobState.RunStateEnum;
            StartTime = jobState.StartTime;
            EndTime = jobState.EndTime;
            Elapsed = jobState.Elapsed;
            Status = jobState.Status;
            Progress = jobState.Progress;
            StepsComplete = jobState.StepsComplete;
            StepsTotal = jobState.StepsTotal;
            JobStepStatusList = jobState.JobStepStatusList.ToList().Select(x => new RunningRuntimeJobViewModel(x)).ToList();
            _allSteps = JobStepStatusList;
        }

        public string ExecutionId { get; set; }

        public string Name { get; set; }

        public string InstanceName { get; set; }

        public JobStatusStateEnum RunStateEnum { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public TimeSpan Elapsed { get; set; }

        public string Status { get; set; }

        public int Progress { get; set; }

        public int StepsComplete { get; set; }

        public int StepsTotal { get; set; }

        /// <summary>
        /// True when JobStepStatusList holds only the steps changed since the previous snapshot.
        /// </summary>
        public bool IsDelta { get; set; }

        public List<RunningRuntimeJobViewModel> JobStepStatusList { get; set; } = new();

        /// <summary>
        /// Drops the steps that are unchanged since previous; the job-level values stay whole.
        /// </summary>
        public void TrimToDelta(RemoteJobInfoState previous)
        {
            var previousSteps = previous._allSteps.ToDictionary(x => x.Id ?? string.Empty);
            JobStepStatusList = _allSteps
                .Where(x => !previousSteps.TryGetValue(x.Id ?? string.Empty, out var old) || !old.SameAs(x))
                .ToList();
            IsDelta = true;
        }
    }
}
