/*
 * Shows how many jobs the job execution monitor currently holds. It re-renders on every monitor
 * update, subscribing in OnInitialized and unsubscribing in Dispose.
 */
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor;

public partial class RunningJobsTabBadge : IDisposable
{
    [Inject] private IJobExecutionMonitor jobExecutionMonitor { get; set; }

    public int RunningJobsCount => jobExecutionMonitor.JobList.Count;

    protected override void OnInitialized()
    {
        jobExecutionMonitor.OnUpdate += OnJobExecutionMonitorOnOnUpdate;
        base.OnInitialized();
    }

    private async void OnJobExecutionMonitorOnOnUpdate()
    {
        // InvokeAsync runs the re-render on the renderer's context whichever thread raised the
        // event.
        await InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        jobExecutionMonitor.OnUpdate -= OnJobExecutionMonitorOnOnUpdate;
    }
}
