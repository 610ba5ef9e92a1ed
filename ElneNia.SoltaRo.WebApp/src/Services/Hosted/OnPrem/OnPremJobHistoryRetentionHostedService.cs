/*
 * Registers a timer task, with the interval value 3600, that enforces job history retention in
 * every workspace by resolving each workspace's job history repository from its service provider.
 * Unlike audit retention, which goes through one repository, this work is repeated per workspace.
 * The loop is synchronous, so the delegate returns a completed task only after every workspace is
 * done. An exception in one workspace stops the rest for that run.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.Utils.Static.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    public class OnPremJobHistoryRetentionHostedService : BackgroundService
    {
        private readonly IWorkspaceServiceScopeProvider _workspaceServiceScopeProvider;
        private readonly ITimerTaskService _timerTaskService;
        private readonly ILogger _logger;

        public OnPremJobHistoryRetentionHostedService(IWorkspaceServiceScopeProvider workspaceServiceScopeProvider, ITimerTaskService timerTaskService, ILogger<OnPremJobHistoryRetentionHostedService> logger)
        {
            _workspaceServiceScopeProvider = workspaceServiceScopeProvider;
            _timerTaskService = timerTaskService;
            _logger = logger;

            _logger.LogConstruction(this, null);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding lets host start-up continue rather than registering synchronously inside
            // StartAsync.
            await Task.Yield();

            using var logScope = _logger.CreateHostedScope(this);

            _timerTaskService.RegisterService("OnPremJobHistoryRetentionHostedService", "PollingInterval", "Enforce Job History Retentions", 3600, DoWorkDelegate);
        }

        private Task DoWorkDelegate()
        {
            foreach (var serviceProvider in _workspaceServiceScopeProvider.GetWorkspaceServiceProviders())
            {
                // GetRequiredService throws if a workspace provider has no repository registered,
                // which ends the pass.
                var jobHistoryRepositoryService = serviceProvider.GetRequiredService<IJobHistoryRepositoryService>();

                jobHistoryRepositoryService.EnforceRetention();
            }

            return Task.CompletedTask;
        }
    }
}
