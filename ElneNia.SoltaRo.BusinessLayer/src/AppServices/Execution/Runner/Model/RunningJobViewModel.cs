using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    /// <summary>
    /// A running job as the job execution monitor shows it, kept up to date from the
    /// RemoteJobInfoState status messages of its runner.
    /// </summary>
    public class RunningJobViewModel
    {
        public RunningJobViewModel(string workspaceId, string executionId, string name)
        {
            WorkspaceId = workspaceId;
            ExecutionId = executionId;
            Name = name;
            Status = "Pending";
        }

        public string WorkspaceId { get; }

        public string ExecutionId { get; }

        public string Name { get; set; }

        public string InstanceName { get; set; }

        public JobStatusStateEnum RunStateEnum { get; set; }

        public TimeSpan Elapsed { get; set; }

        public string Status { get; set; }

        public int Progress { get; set; }

        public List<RunningRuntimeJobViewModel> RunningRuntimeJobs { get; private set; } = new();

        /// <summary>
        /// Takes the job-level values of state; a full state replaces the step list, a delta
        /// replaces the steps it carries (by id) and appends the new ones.
        /// </summary>
        public void Update(RemoteJobInfoState state)
        {
            Name = state.Name ?? Name;
            InstanceName = state.InstanceName;
            RunStateEnum = state.RunStateEnum;
            Elapsed = state.Elapsed;
            Status = state.Status;
            Progress = state.Progress;

            if (!state.IsDelta)
            {
                RunningRuntimeJobs = state.JobStepStatusList.ToList();
                return;
            }

            var steps = RunningRuntimeJobs.ToList();
            foreach (var step in state.JobStepStatusList)
            {
                var index = steps.FindIndex(x => x.Id == step.Id);
                if (index >= 0)
                    steps[index] = step;
                else
                    steps.Add(step);
            }
            RunningRuntimeJobs = steps;
        }
    }
}
