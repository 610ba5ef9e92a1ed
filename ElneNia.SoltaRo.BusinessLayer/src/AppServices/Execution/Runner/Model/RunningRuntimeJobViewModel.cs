/*
 * Carries one job step's state for display. It is either copied from a JobStepStatus or filled
 * through its setters after the empty constructor. IsComplete treats both Complete and
 * CompleteWithErrors as finished, and SameAs compares the displayed fields to tell whether a step
 * has changed.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    /// <summary>
    /// One step (runtime job) of a running job as it travels in a RemoteJobInfoState and shows in
    /// the monitor's detail grid.
    /// </summary>
    public class RunningRuntimeJobViewModel
    {
        public RunningRuntimeJobViewModel()
        {
        }

        public RunningRuntimeJobViewModel(JobStepStatus step)
        {
            Id = step.Id;
            Name = step.Name;
            State = step.State;
            Status = step.Status;
            Progress = step.Progress;
            Success = step.Success;
            Elapsed = step.Elapsed;
            // Exceptions is assigned by reference, so the step and this model share one list
            // object.
            Exceptions = step.Exceptions;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public JobStepStatusState State { get; set; }

        public string Status { get; set; }

        public int Progress { get; set; }

        public bool Success { get; set; }

        public TimeSpan Elapsed { get; set; }

        public List<string> Exceptions { get; set; } = new();

        public bool IsComplete => State == JobStepStatusState.Complete || State == JobStepStatusState.CompleteWithErrors;

        internal bool SameAs(RunningRuntimeJobViewModel other) =>
            Name == other.Name && State == other.State && Status == other.Status && Progress == other.Progress && Success == other.Success && Elapsed == other.Elapsed;
    }
}
