/*
 * Runs schedule checks for every workspace from a shared timer service instead of a loop of its
 * own. ExecuteAsync yields, then registers a timer entry whose callback walks the workspace
 * service providers in turn. For each provider, the callback resolves that workspace's scheduled
 * job service and awaits its check before moving on, so workspaces are checked one after another.
 * ExecuteAsync returns once the entry is registered, and the timer service keeps calling the
 * callback afterwards.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.Utils.Static.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    /// <summary>
    /// Registers the timer task that checks for schedules that need to execute.
    /// </summary>
    public class OnPremSchedulerHostedService : BackgroundService
    {
        /// <summary>
        /// Registers a 60-unit schedule timer that checks each workspace's schedules on each tick.
        /// </summary>
        private readonly ITimerTaskService _timerTaskService;
        private readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;
        private readonly ILogger _logger;

        public OnPremSchedulerHostedService(IWorkspaceServiceScopeProvider workspaceServiceScopeProvider, ITimerTaskService timerTaskService, ILogger<OnPremSchedulerHostedService> logger)
        {
            _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
            _logger = logger;
            _timerTaskService = timerTaskService;
            _logger.LogConstruction(this);
        }


        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding first lets host startup continue before registration runs.
            await Task.Yield();

            using var scope = _logger.CreateHostedScope(this);
            _timerTaskService.RegisterService(nameof(OnPremSchedulerHostedService), "PollingInterval", "Checks for schedules that need to execute", 60, DoWorkDelegate);
        }

        private async Task DoWorkDelegate()
        {
            foreach (var serviceProvider in _workspaceServiceScopeProvider.GetWorkspaceServiceProviders())
            {
                // GetRequiredService throws when a provider has no IScheduledJobService
                // registered.
                var scheduledJobService = serviceProvider.GetRequiredService<IScheduledJobService>();

                await scheduledJobService.CheckSchedules();
            }
        }
    }
}
