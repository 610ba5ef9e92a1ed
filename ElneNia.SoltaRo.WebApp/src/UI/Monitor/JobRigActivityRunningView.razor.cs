/*
 * Shows the jobs currently held by the job execution monitor and re-renders whenever the monitor
 * raises its update event. The component subscribes during initialization and unsubscribes in
 * Dispose, so it stops being called once it is removed. Server ids are turned into display names
 * through the load balancer repository, with results cached per component instance. Cancelling a
 * job first asks the user to confirm, and any failure is reported as an error notification.
 */
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;
using ElneNia.SoltaRo.Web.Common.UI.Notification;

namespace ElneNia.SoltaRo.WebApp.UI.Monitor;

/// <summary>
/// Component that displays a real-time view of the currently running jobs.
/// </summary>
public partial class JobRigActivityRunningView : IDisposable
{
    [Inject] private ILoadBalancerRepositoryService _loadBalancerRepositoryService { get; set; }
    [Inject] private IDialogService _dialogService { get; set; }
    [Inject] IUserNotifyService _notificationService { get; set; }
    [Inject] private IJobExecutionMonitor jobExecutionMonitor { get; set; }

    public ObservableCollection<SaveJobInfoEntry> JobHistoryCollection { get; set; } =
        new();

    private Dictionary<string, string> _serverNameCache = new();

    protected override async Task OnInitializedAsync()
    {
        // Without the matching removal in Dispose, the monitor would keep calling this component
        // after it is gone.
        jobExecutionMonitor.OnUpdate += OnJobExecutionMonitorOnOnUpdate;
        await base.OnInitializedAsync();
    }

    private async void OnJobExecutionMonitorOnOnUpdate()
    {
        // The update event may fire outside the renderer's context, so InvokeAsync moves
        // StateHasChanged back onto it.
        await InvokeAsync(StateHasChanged);
    }

    public bool AnyJobs => jobExecutionMonitor.JobList.Count > 0;

    private string GetServerName(string id)
    {
        if (id == null)
        {
            return null;
        }
        
        // Each id hits the repository only once per component; an unknown id such as "srv-7"
        // displays and caches "srv-7" itself, so entries added later are not seen.
        if (!_serverNameCache.ContainsKey(id))
        {
            LoadBalancerServerItem result = _loadBalancerRepositoryService.GetEntry(id);
            _serverNameCache[id] = result?.Name ?? id;
        }

        return _serverNameCache[id];
    }

    private async Task OnCancelJob(RunningJobViewModel context)
    {
        try
        {
            var response = await _notificationService.ShowConfirm("Cancel Job", $"Are you sure you want to cancel the job '{context.Name}'?");
            // Declining the dialog leaves the job running.
            if (!response)
            {
                return;
            }

            await jobExecutionMonitor.Cancel(context.WorkspaceId, context.ExecutionId);
        }
        catch (Exception ex)
        {
            // This covers failures from both the confirmation dialog and the cancel call.
            _notificationService.ShowError(ex);
        }
    }

    public void Dispose()
    {
        jobExecutionMonitor.OnUpdate -= OnJobExecutionMonitorOnOnUpdate;
    }
}
