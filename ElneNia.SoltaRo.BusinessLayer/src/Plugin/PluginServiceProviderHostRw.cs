/*
 * Hosts the service providers built by every registered plugin factory and routes each request
 * through them. Report, export and distributor creation take the first provider that returns
 * non-null. Calculation services are gathered from every provider and sorted. An API parameter
 * resolves through the first provider that answers without throwing. The provider list is built
 * lazily under a lock and reused until Dispose drops it, after which the next call builds it
 * again. The two user-scoped classes subscribe to the datasource repository's connection changes
 * and call their base Dispose on each change.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;

namespace ElneNia.SoltaRo.BusinessLayer.Plugin
{
    public class PluginServiceProviderHostRw : IPluginServiceProviderHostRw
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards both the lazy build of the provider list and the copying of ApiConnectionType
        /// onto each provider.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Null until first use and again after Dispose; the next call then rebuilds it from the
        /// factories.
        /// </summary>
        private List<IPluginServiceProvider>? _pluginServiceProviders;
        /// <summary>
        /// Copied onto every provider on each GetPluginServiceProviders call, so a change takes
        /// effect at the next request.
        /// </summary>
        public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.DEWorkflow;

        public PluginServiceProviderHostRw(IServiceProvider serviceProvider, ILogger logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            ContextualLoggerUtils.LogConstruction(_logger, this, null);
        }

        public T GetPluginServiceProvider<T>() where T : IPluginServiceProvider
        {
            var pluginProviders = GetPluginServiceProviders();
            // OfType matches on runtime type, and the first match in factory order wins; no match
            // throws.
            var pluginProvider = pluginProviders.OfType<T>().FirstOrDefault();
            if (pluginProvider == null)
                throw new Exception("GetProviderServiceProvider<T> type " + typeof(T).Name + " not found.");
            return pluginProvider;
        }

        private List<IPluginServiceProvider> GetPluginServiceProviders()
        {
            lock (_lock)
            {
                // The ??= runs only while the list is null, creating one provider per factory with
                // this host's service provider and logger.
                _pluginServiceProviders ??= PluginFactoryService.PluginFactories
                    .Select(x => x.CreateServiceProvider(_serviceProvider, _logger)).ToList();
                
                _pluginServiceProviders.ForEach(x => x.ApiConnectionType = ApiConnectionType);

                return _pluginServiceProviders;
            }
        }

        public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting)
        {
            var pluginProviders = GetPluginServiceProviders();
            // Providers are asked in factory order, and the first non-null report provider is
            // returned, so an earlier plugin takes precedence over a later one for the same
            // settings.
            foreach (var pluginProvider in pluginProviders)
            {
                var reportProvider = pluginProvider.CreateReportProvider(providerSetting, _logger);
                if (reportProvider != null)
                    return reportProvider;
            }
            throw new Exception("Unknown provider type '" + providerSetting.ProviderTypeDisplayName + "'");
        }

        public IExportProvider CreateExportProvider(string exportId)
        {
            var pluginProviders = GetPluginServiceProviders();
            foreach (var pluginProvider in pluginProviders)
            {
                // Same first-non-null rule as report providers, keyed by exportId.
                var exportProvider = pluginProvider.CreateExportProvider(exportId, _logger);
                if (exportProvider != null)
                    return exportProvider;
            }
            throw new Exception("Unknown provider type '" + exportId + "'");
        }

        public IDistributor CreateDistributor(string distributorId, PropertyStorage? propertyStorage = null)
        {
            // A data collection run's destination: its workbook becomes the project's input form.
            if (distributorId == AppServices.DataCollection.Distributor.DataCollectionDistributor.DistributorID)
            {
                // Built directly with its service from the container, bypassing the repository and
                // the plugins; its job step info is the storage bag keyed by this id.
                var dataCollectionDistributor = new AppServices.DataCollection.Distributor.DataCollectionDistributor(_serviceProvider.GetRequiredService<AppServices.DataCollection.IDataCollectionService>());
                if (propertyStorage != null)
                    dataCollectionDistributor.SetJobStepInfo(propertyStorage.GetStorageBag(distributorId));
                return dataCollectionDistributor;
            }
            // Any other id is looked up in the distributor repository and handed to the settings
            // overload.
            var distributorService = _serviceProvider.GetRequiredService<IDistributorRepositoryService>();
            var distributorSettings = distributorService.GetDistributorSettings(distributorId);
            return CreateDistributor(distributorSettings, propertyStorage);
        }

        public IDistributor CreateDistributor(IDistributorSettings distributorSettings, PropertyStorage? propertyStorage = null)
        {
            // Plugins receive the result of KnownTypesBinder.CloneObject, while the storage bag
            // below is still keyed by the caller's DistributorID.
            var settings = KnownTypesBinder.CloneObject(distributorSettings);
            var pluginProviders = GetPluginServiceProviders();
            foreach (var pluginProvider in pluginProviders)
            {
                var distributor = pluginProvider.CreateDistributor(settings, _logger);
                if (distributor != null)
                {
                    if (propertyStorage != null)
                        distributor.SetJobStepInfo(propertyStorage.GetStorageBag(distributorSettings.DistributorID));
                    return distributor;
                }
            }
            throw new Exception("Unknown provider type '" + distributorSettings.DistributorID + "'");
        }

        public async Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService)
        {
            ContextualLoggerUtils.LogCall(_logger, this, null, nameof(GetCalculationServices));
            var calculationServices = new List<IDatasourceCalculationService>();
            var pluginProviders = GetPluginServiceProviders();
            foreach (var pluginProvider in pluginProviders)
                calculationServices.AddRange(await pluginProvider.GetCalculationServices(jobMetadata, contactMetadata, evaluatorService));
            // OrderBy is stable, so ties keep provider order; for example, orders 2, 1, 2 from
            // providers A, B, C come out as B, A, C.
            return calculationServices.OrderBy(x => x.PreferredOrder).ToList();
        }

        public async Task<IParameterValueModel?> ResolveApiParameter(ApiParameter apiParameter)
        {
            // An invalid parameter returns null without asking any provider.
            if (!apiParameter.IsValid())
                return null;
            var pluginProviders = GetPluginServiceProviders();
            foreach (var pluginProvider in pluginProviders)
            {
                // An exception from one provider is swallowed and the next one is tried; null
                // means no provider resolved the parameter.
                try
                {
                    var apiParameterValueModel = await pluginProvider.ResolveApiParameter(apiParameter);
                    if (apiParameterValueModel != null)
                        return apiParameterValueModel;
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            return null;
        }

        /// <summary>
        /// Disposes each cached provider and drops the list; the host stays usable because the next
        /// call rebuilds the providers from the factories.
        /// </summary>
        public virtual void Dispose()
        {
            ContextualLoggerUtils.LogDisposal(_logger, this, null);
            _pluginServiceProviders?.ForEach(x => x.SafeDispose());
            _pluginServiceProviders?.Clear();
            _pluginServiceProviders = null;
        }
    }

    public class UserScopedPluginServiceProviderHost : PluginServiceProviderHost, IUserScopedPluginServiceProviderHost
    {
        private readonly IDatasourceRepositoryService _datasourceRepositoryService;

        public UserScopedPluginServiceProviderHost(IServiceProvider serviceProvider, ILogger<IUserScopedPluginServiceProviderHost>? logger = null) : base(serviceProvider, logger.GetLoggerOrDefault<IUserScopedPluginServiceProviderHost>())
        {
            _datasourceRepositoryService = serviceProvider.GetRequiredService<IDatasourceRepositoryService>();
            // The handler holds a reference to this host, which is why Dispose removes it.
            _datasourceRepositoryService.OnConnectionsChanged += ClearCache;
        }

        private void ClearCache()
        {
            // Calls the base Dispose rather than the override, so the subscription stays in place
            // after a connection change.
            base.Dispose();
        }

        public override void Dispose()
        {
            // Unsubscribes first, so the repository can no longer call ClearCache once disposal
            // has started.
            _datasourceRepositoryService.OnConnectionsChanged -= ClearCache;
            base.Dispose();
        }
    }

    public class UserScopedPluginServiceProviderHostRw : PluginServiceProviderHostRw, IUserScopedPluginServiceProviderHostRw
    {
        private readonly IDatasourceRepositoryService _datasourceRepositoryService;

        public UserScopedPluginServiceProviderHostRw(IServiceProvider serviceProvider, ILogger<IUserScopedPluginServiceProviderHostRw>? logger = null) : base(serviceProvider, logger.GetLoggerOrDefault<IUserScopedPluginServiceProviderHostRw>())
        {
            _datasourceRepositoryService = serviceProvider.GetRequiredService<IDatasourceRepositoryService>();
            // Each connection change runs ClearCache, which drops the cached providers.
            _datasourceRepositoryService.OnConnectionsChanged += ClearCache;
        }

        private void ClearCache()
        {
            // The base Dispose disposes and nulls the cached providers, so the next request
            // rebuilds them against the updated connections while the subscription stays.
            base.Dispose();
        }

        public override void Dispose()
        {
            // Unsubscribes before dropping the providers, so no ClearCache arrives during or after
            // disposal.
            _datasourceRepositoryService.OnConnectionsChanged -= ClearCache;
            base.Dispose();
        }
    }
}
