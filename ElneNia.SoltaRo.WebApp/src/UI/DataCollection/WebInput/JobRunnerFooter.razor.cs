using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput;

/// <summary>
/// Footer of the contributor app: the jobs running in this workspace (such as the project runs
/// a submitted form triggers) with their status and progress, as the job execution monitor
/// reports them.
/// </summary>
public partial class JobRunnerFooter : IDisposable
{
    [Inject] private IJobExecutionMonitor jobExecutionMonitor { get; set; }

    [Inject] private IWorkspaceLocator _workspaceLocator { get; set; }

    /// <summary>
    /// A copy of the monitor's list taken at each render, since the monitor changes it from its
    /// own thread.
    /// </summary>
    public List<RunningJobViewModel> RunningJobs =>
        jobExecutionMonitor.JobList.ToList().Where(x => x.WorkspaceId == _workspaceLocator.GetWorkspaceId()).ToList();

    protected override void OnInitialized()
    {
        jobExecutionMonitor.OnUpdate += OnJobExecutionMonitorOnOnUpdate;
        base.OnInitialized();
    }

    private async void OnJobExecutionMonitorOnOnUpdate()
    {
        await InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        jobExecutionMonitor.OnUpdate -= OnJobExecutionMonitorOnOnUpdate;
    }
}
