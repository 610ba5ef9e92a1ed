/*
 * Drives the timer task service that the OnPrem hosted services register their delegates with.
 * ExecuteAsync passes the host's stopping token into its Run method, and this service stays
 * running while that call is pending.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted
{
    public class TimerTaskHostedService : BackgroundService
    {
        private readonly ILogger _logger;
        private readonly ITimerTaskService _timerTaskService;

        public TimerTaskHostedService(ITimerTaskService timerTaskService, ILogger<TimerTaskHostedService> logger)
        {
            _timerTaskService = timerTaskService;
            _logger = logger;

            _logger.LogConstruction(this, null);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding lets host start-up continue instead of entering Run inside StartAsync.
            await Task.Yield();

            using var logScope = _logger.CreateHostedScope(this);

            await _timerTaskService.Run(stoppingToken);
        }
    }
}
