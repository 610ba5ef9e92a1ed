/*
 * Registers a delegate with the shared timer task service that enforces audit history retention
 * through one injected repository rather than once per workspace. ExecuteAsync only registers and
 * returns, and the retention work runs whenever the timer task service invokes the delegate,
 * registered with the interval value 3600.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.Repository;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Workspaces;
using ElneNia.Utils.Static.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    public class OnPremAuditHistoryRetentionHostedService : BackgroundService
    {
        private readonly IAuditServiceRepository _auditServiceRepository;
        private readonly ITimerTaskService _timerTaskService;
        private readonly ILogger _logger;

        public OnPremAuditHistoryRetentionHostedService(IAuditServiceRepository auditServiceRepository, ITimerTaskService timerTaskService, ILogger<OnPremJobHistoryRetentionHostedService> logger)
        {
            _auditServiceRepository = auditServiceRepository;
            _timerTaskService = timerTaskService;
            _logger = logger;

            _logger.LogConstruction(this, null);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding first lets host start-up continue instead of running the registration
            // synchronously inside BackgroundService.StartAsync.
            await Task.Yield();

            using var logScope = _logger.CreateHostedScope(this);

            _timerTaskService.RegisterService("OnPremAuditHistoryRetentionHostedService", "PollingInterval", "Enforce Audit History Retentions", 3600, DoWorkDelegate);
        }

        private Task DoWorkDelegate()
        {
            // The call is synchronous, so the task returned below has already completed when the
            // timer service receives it.
            _auditServiceRepository.EnforceRetention();

            return Task.CompletedTask;
        }
    }
}
