/*
 * Holds the plugin service providers built from the registered plugin factories and routes
 * creation and lookup requests to them. The provider list is built lazily, once, under a lock.
 * Every access copies the host's ApiConnectionType onto each provider. Report, export and
 * distributor creation ask the providers in factory order and return the first non-null result,
 * throwing if none answers. Calculation services are gathered from all providers and sorted.
 * Dispose releases the cached providers, and a later call builds a fresh set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using static ElneNia.SoltaRo.Plugin.Common.Utils.Serialization.KnownTypesBinder;
using static ElneNia.SoltaRo.Plugin.Common.Utils.Serialization.SerializableMetadataModel;

namespace ElneNia.SoltaRo.BusinessLayer.Plugin;

public class PluginServiceProviderHost : IPluginServiceProviderHost
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// Pushed to every provider on each GetPluginServiceProviders call, so a change made after
    /// first use still reaches the existing providers on their next access.
    /// </summary>
    public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.Http;

    public PluginServiceProviderHost(IServiceProvider serviceProvider, ILogger logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;

        _logger.LogConstruction(this);
    }

    /// <summary>
    /// Lazy cache. It is null until first use and again after Dispose.
    /// </summary>
    private List<IPluginServiceProvider> _pluginServiceProviders;
    /// <summary>
    /// Serializes the one-time build of the list and the ApiConnectionType propagation.
    /// </summary>
    private readonly object _lock = new();

    public T GetPluginServiceProvider<T>() where T : IPluginServiceProvider
    {
        // OfType also matches subclasses and implementers, so the first provider in factory order
        // that is assignable to T wins.
        T result = GetPluginServiceProviders().OfType<T>().FirstOrDefault();
        if (result == null)
        {
            throw new Exception("GetProviderServiceProvider<T> type " + typeof(T).Name + " not found.");
        }

        return result;
    }

    private List<IPluginServiceProvider> GetPluginServiceProviders()
    {
        lock (_lock)
        {
            // The ??= means each factory's CreateServiceProvider runs once per host lifetime, not
            // on every call. All providers share this host's service provider and logger.
            _pluginServiceProviders ??=
                PluginFactoryService.PluginFactories.Select(x => x.CreateServiceProvider(_serviceProvider, _logger))
                    .ToList();

            // Re-applied on every access, not only when the list is first built.
            _pluginServiceProviders.ForEach(x =>
            {
                x.ApiConnectionType = ApiConnectionType;
            });

            return _pluginServiceProviders;
        }
    }

    public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting)
    {
        // Factory order decides precedence when more than one provider could handle the same
        // settings; the first non-null result ends the search.
        foreach (var providerServiceProvider in GetPluginServiceProviders())
        {
            var result = providerServiceProvider.CreateReportProvider(providerSetting, _logger);
            if (result != null)
            {
                return result;
            }
        };

        throw new Exception("Unknown provider type '" + providerSetting.ProviderTypeDisplayName + "'");
    }

    public IExportProvider CreateExportProvider(string exportId)
    {
        foreach (var exportProviderServiceProvider in GetPluginServiceProviders())
        {
            var result = exportProviderServiceProvider.CreateExportProvider(exportId, _logger);
            if (result != null)
            {
                return result;
            }
        }
        throw new Exception("Unknown provider type '" + exportId + "'");
    }

    public IDistributor CreateDistributor(string distributorId, PropertyStorage propertyStorage = null)
    {
        // The settings are looked up through a repository resolved from DI. GetRequiredService
        // throws if that repository is not registered.
        var distributorSettings = _serviceProvider.GetRequiredService<IDistributorRepositoryService>()
            .GetDistributorSettings(distributorId);

        return CreateDistributor(distributorSettings, propertyStorage);
    }

    public IDistributor CreateDistributor(IDistributorSettings distributorSettings, PropertyStorage propertyStorage = null)
    {
        // Providers receive the CloneObject result rather than the caller's settings instance.
        var currentSettingsClone = CloneObject(distributorSettings);

        foreach (var x in GetPluginServiceProviders())
        {
            var created = x.CreateDistributor(currentSettingsClone, _logger);
            if (created != null)
            {
                // The storage bag is keyed by the caller's DistributorID and is attached only when
                // a PropertyStorage is supplied.
                if (propertyStorage != null)
                    created.SetJobStepInfo(propertyStorage.GetStorageBag(distributorSettings.DistributorID));
                return created;
            }
        }

        throw new Exception("Unknown provider type '" + distributorSettings.DistributorID + "'");
    }


    public async Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService)
    {
        _logger.LogCall(this);

        List<IDatasourceCalculationService> calculationServices = new List<IDatasourceCalculationService>();

        List<IPluginServiceProvider> currentPluginServiceProviders = GetPluginServiceProviders();

        // Providers are awaited one after another, not concurrently.
        foreach (IPluginServiceProvider pluginServiceProvider in currentPluginServiceProviders)
            calculationServices.AddRange(await pluginServiceProvider.GetCalculationServices(jobMetadata, contactMetadata, evaluatorService));

        // Sorted ascending by PreferredOrder. OrderBy is stable, so ties keep provider order.
        return calculationServices.OrderBy((IDatasourceCalculationService x) => x.PreferredOrder).ToList();
    }

    public async Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter)
    {
        // An invalid parameter returns null before the provider list is built or touched.
        if (!apiParameter.IsValid())
            return null;
        
        List<IPluginServiceProvider> currentPluginServiceProviders = GetPluginServiceProviders();

        foreach (IPluginServiceProvider pluginServiceProvider in currentPluginServiceProviders)
        {
            // An exception from one provider is swallowed and the next one is tried. The method
            // returns null when no provider yields a value.
            try
            {
                IParameterValueModel result = await pluginServiceProvider.ResolveApiParameter(apiParameter);
                if (result != null)
                    return result;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        return null;
    }

    public virtual void Dispose()
    {
        _logger.LogDisposal(this);

        // Each provider is released through SafeDispose, then the cache is nulled so a later
        // access rebuilds it.
        _pluginServiceProviders?.ForEach(x => x.SafeDispose());
        _pluginServiceProviders?.Clear();
        _pluginServiceProviders = null;
    }
}
