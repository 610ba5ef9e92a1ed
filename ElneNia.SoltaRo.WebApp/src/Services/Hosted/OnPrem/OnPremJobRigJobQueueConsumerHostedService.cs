/*
 * Lets this instance act as a job rig that takes jobs from the web app's queue through
 * IJobRigRunnerHost. All wiring happens in the constructor rather than when the host starts the
 * service. The constructor subscribes to cancel, pending and complete status events and registers
 * the runner host's CheckForRemoteJobs with the timer task service at the value 10. Pending and
 * complete events force an immediate poll, and a cancel is passed to the runner host by execution
 * id. ExecuteAsync only yields.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    public class OnPremJobRigJobQueueConsumerHostedService : BackgroundService
    {
        private readonly ITimerTaskService _timerTaskService;
        private readonly ICustomerEventService _customerEventService;
        private readonly IJobRigRunnerHost _jobRigRunnerHost;
        private readonly ILogger _logger;
        /// <summary>
        /// Assigned once in the constructor and never replaced.
        /// </summary>
        private readonly TimerTaskItem _timerEntry;

        public OnPremJobRigJobQueueConsumerHostedService(ITimerTaskService timerTaskService,
            ICustomerEventService customerEventService,
            IJobRigRunnerHost jobRigRunnerHost,
            ILogger<OnPremJobRigJobQueueConsumerHostedService> logger)
        {
            _timerTaskService = timerTaskService;
            _customerEventService = customerEventService;
            _jobRigRunnerHost = jobRigRunnerHost;
            _logger = logger;

            _logger.LogConstruction(this);

            // Attached before the timer entry is registered, so an event that comes in between
            // finds no entry and skips the forced poll.
            _customerEventService.OnStatusCancel += CustomerEventServiceOnOnStatusCancel;
            _customerEventService.OnStatusPending += CustomerEventServiceOnEvent;
            _customerEventService.OnStatusComplete += CustomerEventServiceOnEvent;

            // The timer drives the polls of the web app's queue; the runner host takes at most one
            // job per poll.
            _timerEntry = _timerTaskService.RegisterService("OnPremJobRigJobQueueConsumerHostedService", "PollingInterval", "Checks the web app's queue for jobs to execute", 10, _jobRigRunnerHost.CheckForRemoteJobs);
        }

        /// <summary>
        /// Runs inside the event raise. Catching here keeps a runner host exception from
        /// propagating back to whoever raised the event.
        /// </summary>
        private void CustomerEventServiceOnOnStatusCancel(string workspaceid, string executionId, string name)
        {

            try
            {
                _logger.LogDebug($"OnPremJobRigJobQueueConsumerHostedService received cancel for job '{executionId}'");
                // The runner host decides what to do with an execution id it is not running.
                _jobRigRunnerHost.OnCancel(executionId);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error processing cancel for job '{executionId}'", executionId);
            }
        }

        /// <summary>
        /// Shared by the pending and complete events; either one forces a poll.
        /// </summary>
        private void CustomerEventServiceOnEvent(string workspaceid, string executionid, string name)
        {
            try
            {
                _logger.LogDebug($"OnPremJobRigJobQueueConsumerHostedService received pending or complete for job '{executionid}'");
                // Starts a poll now instead of waiting for the next interval.
                _timerEntry?.ForceRun();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error processing event for job '{executionid}'", executionid);
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // All the work runs from the timer and event callbacks, so this only yields and
            // returns.
            await Task.Yield();
        }
    }
}
