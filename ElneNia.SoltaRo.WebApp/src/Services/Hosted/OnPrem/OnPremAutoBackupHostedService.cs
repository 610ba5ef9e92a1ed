/*
 * Creates a daily repository backup in the one-hour window after local midnight. A delegate
 * registered with the interval value 600 runs a gated check. Daily backup must be enabled in the
 * common settings, the local hour must be 0, the process must have been up more than two hours,
 * and this instance's last backup must be over 20 hours old. The last-backup time lives only in
 * memory, so it resets whenever the process restarts.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.Utils.Static.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    public class OnPremAutoBackupHostedService : BackgroundService
    {
        private readonly ITimerTaskService _timerTaskService;
        private readonly ISettingsRepositoryService _settingsRepositoryService;
        private readonly IRepositoryBackupService _repositoryBackupService;
        private readonly ILogger _logger;

        /// <summary>
        /// MinValue makes the 20-hour gap hold on the first qualifying check after start-up.
        /// </summary>
        private DateTime _lastBackup = DateTime.MinValue;

        public OnPremAutoBackupHostedService(ISettingsRepositoryService settingsRepositoryService, IRepositoryBackupService repositoryBackupService, ITimerTaskService timerTaskService, ILogger<OnPremAutoBackupHostedService> logger)
        {
            _settingsRepositoryService = settingsRepositoryService;
            _repositoryBackupService = repositoryBackupService;
            _timerTaskService = timerTaskService;
            _logger = logger;

            _logger.LogConstruction(this, null);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();

            using var logScope = _logger.CreateHostedScope(this);

            _timerTaskService.RegisterService("OnPremAutoBackupHostedService", "PollingInterval", "Check for auto backup", 600, DoWorkDelegate);
        }

        private Task DoWorkDelegate()
        {
            CheckRestart();

            return Task.CompletedTask;
        }

        private void CheckRestart()
        {
            try
            {                
                var commonSettings = _settingsRepositoryService.GetSettings();

                if (!commonSettings.EnableBackupDaily)
                {
                    return;
                }

                int startHour = 0;

                DateTime currentTime = DateTime.Now;
                
                // Uptime is measured from the process start time. A process restarted at 23:30
                // reaches only about 1.5 hours by 00:59, so it skips that night's backup.
                TimeSpan startTimeDelta = currentTime - (Process.GetCurrentProcess().StartTime);                
                double timeSinceStartInHours = startTimeDelta.TotalHours;

                if (currentTime.Hour >= startHour
                    && currentTime.Hour < (startHour + 1)
                    && timeSinceStartInHours > 2.0)
                {
                    // Repeated checks fall inside the midnight hour. For example, a backup at
                    // 00:05 makes a 00:15 check see 10 minutes and skip, while the next night's
                    // 00:05 check sees 24 hours and runs.
                    if ((currentTime - _lastBackup).TotalHours > 20)
                    {
                        // The time is recorded before the backup starts, so a backup that throws
                        // is only logged below and is not retried until the 20-hour gap has passed
                        // again.
                        _lastBackup = currentTime;
                        _repositoryBackupService.BackupRepository(commonSettings.BackupDaysToKeep);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing ExecuteAsync");
            }
        }
    }
}
