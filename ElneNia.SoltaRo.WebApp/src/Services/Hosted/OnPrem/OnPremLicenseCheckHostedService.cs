/*
 * Keeps the on-prem server license current by asking the license provider to check for automatic
 * reactivation about once a day. ExecuteAsync registers DoWorkDelegate with the timer task service
 * at the value 600. Each callback runs the check only when more than 23 hours have passed since
 * the last check that returned without throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;
using ElneNia.SoltaRo.Web.Common.UI.License;
using ElneNia.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    /// <summary>
    /// Automatic on-prem license maintenance
    /// </summary>
    public class OnPremLicenseCheckHostedService : BackgroundService
    {
        private readonly ITimerTaskService _timerTaskService;
        private readonly IServerLicenseProvider _serverLicenseProvider;
        private readonly ILogger _logger;

        /// <summary>
        /// MinValue makes the first callback always run the check.
        /// </summary>
        private DateTime _lastCheck = DateTime.MinValue;

        public OnPremLicenseCheckHostedService(IServerLicenseProvider serverLicenseProvider, ITimerTaskService timerTaskService, ILogger<OnPremAutoBackupHostedService> logger)
        {
            _serverLicenseProvider = serverLicenseProvider;
            _timerTaskService = timerTaskService;
            _logger = logger;

            _logger.LogConstruction(this);
        }


        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();

            using var scope = _logger.CreateHostedScope(this);
            _timerTaskService.RegisterService(nameof(OnPremLicenseCheckHostedService), "PollingInterval", "Check to auto update SoltaRo License", 600, DoWorkDelegate);
        }

        private Task DoWorkDelegate()
        {
            try
            {
                DateTime now = DateTime.Now;
                // Local time is used. Example: after a check at 08:00, the next one runs on the
                // first tick after 07:00 the following day.
                if ((now - _lastCheck).TotalHours > 23)
                {
                    _serverLicenseProvider.CheckForAutomaticReactivate();
                    // Recorded only after the call returns, so a check that throws is retried on
                    // the next tick rather than a day later.
                    _lastCheck = now;
                }
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, and the method still returns a completed
                // task.
                _logger.LogError(e, "Error processing ExecuteAsync");
            }

            // The work is synchronous, so a completed task is returned to fit the async delegate
            // the timer expects.
            return Task.CompletedTask;
        }
    }
}
