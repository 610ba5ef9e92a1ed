/*
 * Subscribes in the constructor to invoke events from the customer event service. Each event is
 * matched against a name built from this class's name plus ".FireRestart" and against this
 * instance's InstanceId. On a match, the handler calls the job rig startup's Restart. ExecuteAsync
 * only yields, so all the work lives in the event handler.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.WebApp.Services.Bootstrap;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    /// <summary>
    /// Restarts this instance when a restart event addressed to its instance id is received.
    /// </summary>
    public class OnPremLoadBalancerMonitorHostedService : BackgroundService
    {
        private readonly ICustomerEventService _customerEventService;
        private readonly IBootstrapperSettingsService _bootstrapperSettingsService;
        private readonly ILogger<OnPremLoadBalancerMonitorHostedService> _logger;

        public OnPremLoadBalancerMonitorHostedService(ICustomerEventService customerEventService,
            IBootstrapperSettingsService bootstrapperSettingsService,
            ILogger<OnPremLoadBalancerMonitorHostedService> logger)
        {
            _customerEventService = customerEventService;
            _bootstrapperSettingsService = bootstrapperSettingsService;
            _logger = logger;
            // Subscribing in the constructor means restart events are handled from construction
            // on, before ExecuteAsync runs.
            _customerEventService.OnInvokeEvent += CustomerEventService_OnInvokeEvent;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();
        }

        private void CustomerEventService_OnInvokeEvent(string eventName, string eventArgs)
        {
            // InstanceId is read on each event, so the current setting is used. Example: an event
            // with argument "B" on an instance whose id is "A" does nothing, and so does any other
            // event name.
            string myInstanceId = _bootstrapperSettingsService.Settings.InstanceId;
            if (eventName == $"{nameof(OnPremLoadBalancerMonitorHostedService)}.FireRestart" && eventArgs == myInstanceId)
            {
                OnPremJobRigStartup.Restart();
            }
        }
    }
}
