/*
 * Registers a timer task, with the interval value 60, that has each workspace's cube monitor
 * service check its polling cubes for job entries. The workspace service providers are requested
 * on each run and processed in sequence, each awaited before the next starts. ExecuteAsync only
 * registers and returns.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API;
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.CubePolling;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    public class OnPremCubeMonitorHostedService : BackgroundService
    {
        private readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;
        private readonly ILogger _logger;
        private readonly ITimerTaskService _timerTaskService;

        public OnPremCubeMonitorHostedService(IWorkspaceServiceScopeProvider workspaceServiceScopeProvider, ITimerTaskService timerTaskService, ILogger<OnPremCubeMonitorHostedService> logger)
        {
            _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
            _logger = logger;
            _timerTaskService = timerTaskService;

            _logger.LogConstruction(this, null);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding lets host start-up continue; without it the registration would run
            // synchronously inside StartAsync.
            await Task.Yield();

            // The scope is disposed when ExecuteAsync returns, right after registration.
            using var logScope = _logger.CreateHostedScope(this);

            _timerTaskService.RegisterService("OnPremCubeMonitorHostedService", "PollingInterval", "Check IBM Planning Analytics Polling Cubes for job entries", 60, DoWorkDelegate);
        }

        private async Task DoWorkDelegate()
        {
            foreach (var serviceProvider in _workspaceServiceScopeProvider.GetWorkspaceServiceProviders())
            {
                var cubeMonitorService = serviceProvider.GetRequiredService<ICubeMonitorService>();

                // Awaiting inside the loop keeps workspaces sequential: a slow workspace delays
                // the others, and an exception stops the remaining ones for that run.
                await cubeMonitorService.CheckPollingCubes();
            }
        }
    }
}
