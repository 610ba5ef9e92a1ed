/*
 * Declares a disposable monitor holding an observable list of running jobs, a running flag and
 * message, and an OnUpdate event; the status of one job is looked up by execution id and may be
 * null.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces
{
    public interface IJobExecutionMonitor : IDisposable
    {
        event Action? OnUpdate;

        string? RunningMessage { get; set; }

        bool IsRunning { get; set; }

        ObservableCollection<RunningJobViewModel> JobList { get; }

        Task Cancel(string workspaceId, string executionId);

        RunningJobViewModel? GetStatusForJobId(string executionId);
    }
}
