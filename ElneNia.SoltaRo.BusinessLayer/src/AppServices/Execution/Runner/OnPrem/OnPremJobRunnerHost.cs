/*
 * Runs inside the spawned job rig process to carry out one execution. Run resolves the customer or
 * repository path and builds a dedicated service provider. It works out the thread limit, starts
 * the event service, and in distribution mode hands the execution to IJobRunner. The event service
 * is stopped and the provider disposed in finally blocks, so both happen even when the runner
 * throws.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;

public class OnPremJobRunnerHost : IJobRunnerHost
{
    private readonly ILogger _logger;

    public OnPremJobRunnerHost(ILogger logger)
    {
        _logger = logger;
    }

    public async Task Run(string repoPathOrCustomerId, string executionId, string mode, string workspaceId)
    {
        _logger.LogDebug($"OnPremJobRunnerHost starting for executionId '{executionId}'");

        // Settings are loaded from two directories above the code base path, not from the code
        // base folder itself.
        var basePath = Path.Combine(Utility.GetCodeBasePath(), "..", "..");
        var bootstrapperSettings = new BootstrapperSettingsService(basePath);
        
        // A non-empty argument wins over the repository path from the bootstrapper settings.
        var customerId = bootstrapperSettings.GetEffectiveRepositoryPath();
        if (!string.IsNullOrEmpty(repoPathOrCustomerId))
            customerId = repoPathOrCustomerId;
        // Stored in a static, so other code in this process reads the same path.
        Constants.RepoPathForQAUseOnly = customerId;

        var serviceProvider = OnPremJobRunnerHostServiceProvider.CreateServiceProvider(bootstrapperSettings, customerId, workspaceId, _logger);
        try
        {
            var eventService = serviceProvider.GetRequiredService<IEventService>();
            var settingsRepository = serviceProvider.GetRequiredService<ISettingsRepositoryService>();
            var loadBalancerRepositoryService = serviceProvider.GetRequiredService<ILoadBalancerRepositoryService>();

            var maxThreads = settingsRepository.GetSettings().MaxThreads;


            // Override a few settings
            if (Globals.ApplicationMode == ApplicationModeEnum.OnPrem)
            {
                // In on-prem mode, the load balancer entry matched by this instance's id supplies
                // MaxJobs; with no matching entry the settings value stays.
                maxThreads = loadBalancerRepositoryService.GetEntries()
                    .FirstOrDefault(x => x.Id == bootstrapperSettings.Settings.InstanceId)?
                    .MaxJobs ?? maxThreads;

            }
            // Example: a configured limit of 0 or less becomes 1, so the runner always gets at
            // least one thread.
            maxThreads = Math.Max(1, maxThreads);

            await eventService.Start("onpremjobrig", settingsRepository);

            try
            {
                // Any other mode only starts and stops the event service.
                if (mode == "distribution")
                {
                    var runner = serviceProvider.GetRequiredService<IJobRunner>();
                    await runner.Run(executionId, bootstrapperSettings.Settings.InstanceId, maxThreads);
                }
            }
            finally
            {
                await eventService.Stop();
                _logger.LogDebug($"Runner completed for executionId '{executionId}'");
            }
        }
        finally
        {
            if (serviceProvider != null)
            {
                await serviceProvider.DisposeAsync();
            }
        }
    }
}
