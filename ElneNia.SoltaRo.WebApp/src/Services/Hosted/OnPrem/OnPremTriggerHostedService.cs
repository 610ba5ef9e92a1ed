using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.Utils.Static.Logging;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.WebApp.Services.Hosted.OnPrem
{
    /// <summary>
    /// This service provides the trigger queue for listening urls and other trigger events
    /// </summary>
    public class OnPremTriggerHostedService : BackgroundService
    {
        private readonly ITriggerRoutingService _triggerRoutingService;
        private readonly ILogger _logger;

        public OnPremTriggerHostedService(ITriggerRoutingService triggerRoutingService, ILogger<OnPremTriggerHostedService> logger)
        {
            _logger = logger;
            _triggerRoutingService = triggerRoutingService;
            _logger.LogConstruction(this);

        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Yield();

            // The await lasts until stoppingToken is cancelled, so this hosted service stays
            // running for the host's lifetime.
            await _triggerRoutingService.RunQueue(stoppingToken); // block this service until the cancellation token triggers
        }
    }
}
