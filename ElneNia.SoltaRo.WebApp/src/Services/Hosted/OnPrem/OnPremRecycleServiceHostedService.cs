/*
 * Restarts the on-prem web app once a day during the configured hour when daily recycling is
 * enabled. ExecuteAsync registers DoWorkDelegate with the timer task service at the value 600.
 * Each callback reads the settings and calls OnPremWebAppStartup.Restart with the audit service.
 * It does so only if recycling is enabled, the local hour equals the configured hour, and the
 * process has been up for more than 2 hours.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;
using ElneNia.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    /// <summary>
    /// Daily on-prem service recycle at the configured hour
    /// </summary>
    public class OnPremRecycleServiceHostedService : BackgroundService
    {
        private readonly ISettingsRepositoryService _settingsRepositoryService;
        private readonly ITimerTaskService _timerTaskService;
        private readonly IAuditService _auditService;
        private readonly ILogger _logger;

        public OnPremRecycleServiceHostedService(ISettingsRepositoryService settingsRepositoryService, 
            ITimerTaskService timerTaskService, 
            IAuditService auditService, 
            ILogger<OnPremRecycleServiceHostedService> logger)
        {
            _settingsRepositoryService = settingsRepositoryService;
            _timerTaskService = timerTaskService;
            _auditService = auditService;
            _logger = logger;

            _logger.LogConstruction(this);
        }


        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();

            using var scope = _logger.CreateHostedScope(this);
            _timerTaskService.RegisterService(nameof(OnPremRecycleServiceHostedService), "PollingInterval", "Check for server restart settings", 600, DoWorkDelegate);
        }

        private Task DoWorkDelegate()
        {
            // The check is synchronous, and its errors are handled inside CheckRestart, so this
            // always returns a completed task.
            CheckRestart();

            return Task.CompletedTask;
        }


        /// <summary>
        /// check if we should recycle the AppPool for .Net to restart up
        /// </summary>
        private void CheckRestart()
        {
            try
            {
                bool recycleServiceEnabled = _settingsRepositoryService.GetSettings().EnableRecycleServiceDaily;
                if (!recycleServiceEnabled)
                {
                    return;
                }
                // Only the hour of the configured time is used, and its minutes are ignored.
                int recycleServicetime = _settingsRepositoryService.GetSettings().RecycleServiceTime.Hour;
                DateTime now = DateTime.Now;
                // Uptime is measured from the current process's start time, so it resets with
                // every restart.
                TimeSpan upTime = now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
                var uptimeHours = upTime.TotalHours;
                // The two hour tests together mean now.Hour equals the configured hour. Example: a
                // setting of 03:30 gives hour 3, and ticks from 03:00 to 03:59 qualify. The uptime
                // test prevents a second restart in the same window: after a restart at 03:10, the
                // new process reaches 2 hours only at 05:10, after the window has passed.
                if (now.Hour >= recycleServicetime && now.Hour < recycleServicetime + 1  // once we are in the desired hours
                    && uptimeHours > 2)  // and we have been running for more than 2 hours
                {
                    OnPremWebAppStartup.Restart(navigationManager: null, false, _auditService);
                }

            }
            catch (Exception e)
            {
                // Failures in reading settings or restarting are logged and swallowed, so the
                // timer callback never throws.
                _logger.LogError(e, "Error processing ExecuteAsync");
            }
        }
    }
}
