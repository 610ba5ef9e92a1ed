/*
 * Turns stored provider settings into report provider objects through the plugin host that each
 * caller passes in. GetReportProviders asks the host for one provider per settings record, by
 * default only the enabled ones. GetReportProvider fetches one record by instance id and throws
 * for a missing or disabled record before any provider is requested. The service keeps no cache,
 * so each call goes back to the repository and the host.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ElneNia.SoltaRo.Plugin.Common.Application;
    using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
    using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
    using Microsoft.Extensions.Logging;
    using ElneNia.Utils.Static;
    using ElneNia.Utils.Static.Logging;

    public class SourceReportService : ISourceReportService
    {
        private readonly ISourceReportRepositoryService _sourceReportRepositoryService;

        private readonly ILogger _logger;

        public SourceReportService(ISourceReportRepositoryService sourceReportRepositoryService,
            ILogger<ISourceReportService> logger = null)
        {
            _sourceReportRepositoryService = sourceReportRepositoryService;
            _logger = LogUtils.GetLoggerOrDefault<ISourceReportService>(logger);
            _logger?.LogConstruction(this);
        }

        public List<IReportProvider> GetReportProviders(IPluginServiceProviderHostRw pluginServiceProviderHost, bool enabledOnly = true)
        {
            _logger?.LogCall(this);
            
            var resultList = new List<IReportProvider>();
            var providers = _sourceReportRepositoryService.GetSourceReportProviderSettings()
                .Where(x => enabledOnly ? x.Enabled : true).ToList();
            foreach (var providerSettings in providers)
            {
                resultList.Add(pluginServiceProviderHost.CreateReportProvider(providerSettings));
            }

            return resultList;
        }

        public IReportProvider GetReportProvider(string instanceId,
            IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            _logger?.LogCall(this, new Dictionary<string, string> { { "id", instanceId } });
            
            var source = _sourceReportRepositoryService.GetSourceReportProviderSettings(instanceId);
            if (source is null)
            {
                // A plain Exception, so callers cannot catch this case by type; the message
                // carries the id because there are no settings to name.
                throw new Exception($"Missing Report Provider '{instanceId}'");
            }

            if (source.Enabled == false)
            {
                // This message uses the display name from the settings rather than the instance
                // id.
                throw new Exception($"Report Provider '{source.RootDisplayName}' is disabled.");
            }

            return pluginServiceProviderHost.CreateReportProvider(source);
        }
    }
}
