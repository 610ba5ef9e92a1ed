/*
 * Keeps one process-wide, static list of plugin factories and answers questions about them.
 * Initialize fills the list once. Each query filters the list by a capability interface with
 * OfType and then merges what the matching factories report. If Initialize has not run, the list
 * is empty: queries return empty lists and the parameter factories fall back to NoneValueModel.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application;

public static class PluginFactoryService
{
    /// <summary>
    /// Shared by every caller; PluginFactories exposes this same list, not a copy.
    /// </summary>
    private static readonly List<IPluginFactory> _pluginFactories = [];

    public static List<IPluginFactory> PluginFactories => _pluginFactories;

    public static void Initialize(List<IPluginFactory> plugins, ILogger logger)
    {
        logger.LogInformation("Plugin Initialization");

        // A later call returns without adding, logging or binder setup, so the first call with a
        // non-empty list wins; a call with an empty list leaves the registry open for another
        // call.
        if (PluginFactories.Any())
            return;

        PluginFactories.AddRange(plugins);

        PluginFactories.ForEach(x => { logger.LogInformation("Plugin Loaded: " + x.PluginName); });

        // Runs only on the call that actually loads plugins, after they are in the list.
        KnownTypesBinder.Initialize(logger);
    }

    /// <summary>
    /// Asks datasource factories in registration order. Select is lazy, so factories after the
    /// first non-null result are never called.
    /// </summary>
    public static IParameterValueModel CreateParameterValueModel(ISaveParameterValueModel saveParameterValueModel)
    {
        return PluginFactories.OfType<IPluginFactoryDatasource>()
                   .Select(x => x.CreateParameterInstance(saveParameterValueModel))
                   .FirstOrDefault(x => x is not null)
               // If nothing is found, then return NoneValueModel by default.
               ?? new NoneValueModel();
    }

    public static IParameterValueModel CreateParameterValueModel(
        IPluginServiceProviderHostRw pluginServiceProviderHost,
        string type,
        string value)
    {
        // ToList starts ImportParameterValue on every datasource factory at once. The loop then
        // waits on the tasks in order and returns the first non-null result, skipping null tasks.
        // With factories A, B, C where A yields null and B a model, B's model is returned even
        // though C's task was also started. A faulted task makes Wait throw.
        var tasks = PluginFactories.OfType<IPluginFactoryDatasource>()
            .Select(x => x.ImportParameterValue(pluginServiceProviderHost, type, value))
            .ToList();

        foreach (var task in tasks)
        {
            task?.Wait();

            if (task?.Result is not null) return task.Result;
        }

        // If nothing is found, then return NoneValueModel by default.
        return new NoneValueModel();
    }

    /// <summary>
    /// Each factory's items are sorted by name. The stable OrderBy on PluginName then groups the
    /// items by plugin while keeping that inner order. The other Get*Infos methods follow the same
    /// scheme.
    /// </summary>
    public static List<PluginParameterInfo> GetPluginParameterInfos()
    {
        return PluginFactories.OfType<IPluginFactoryDatasource>()
            .SelectMany(x => x.GetPluginParameterInfos().OrderBy(y => y.ParameterName))
            .OrderBy(x => x.PluginName)
            .ToList();
    }

    public static List<PluginConnectionInfo> GetPluginConnectionInfos()
    {
        return PluginFactories.OfType<IPluginFactoryDatasource>()
            .SelectMany(x => x.GetPluginConnectionInfos().OrderBy(y => y.ConnectionName))
            .OrderBy(x => x.PluginName)
            .ToList();
    }

    public static List<PluginSourceReportProviderInfo> GetPluginSourceReportProviderInfos()
    {
        return PluginFactories.OfType<IPluginFactorySourceReportProvider>()
            .SelectMany(x => x.GetPluginSourceReportProviderInfos().OrderBy(y => y.SourceReportProviderName))
            .OrderBy(x => x.PluginName)
            .ToList();
    }

    public static List<PluginDistributorInfo> GetPluginDistributionInfos()
    {
        return PluginFactories.OfType<IPluginFactoryDistributor>()
            .SelectMany(x => x.GetPluginDistributorInfos().OrderBy(y => y.DistributionName))
            .OrderBy(x => x.PluginName)
            .ToList();
    }

    public static List<PluginDistributorInfo> GetEnabledPluginDistributionInfos(
        IDistributorRepositoryService distributorRepositoryService)
    {
        var distributorSettingsList = distributorRepositoryService.GetAllDistributorSettings(true);
        
        return PluginFactories
            .OfType<IPluginFactoryDistributor>()
            .SelectMany(x => x.GetPluginDistributorInfos()
                .OrderBy(y => y.DistributionName))
            .OrderBy(x => x.PluginName)
            .Where(x => distributorSettingsList.FirstOrDefault(y => y.DistributorID == x.DistributionId)?.Enabled == true)
            .ToList();
    }

    public static List<PluginExportInfo> GetPluginExportInfos()
    {
        return PluginFactories.OfType<IPluginFactoryExport>()
            .SelectMany(x => x.GetPluginExportInfos().OrderBy(y => y.ExportName))
            .OrderBy(x => x.PluginName)
            .ToList();
    }

    /// <summary>
    /// Registers nothing if Initialize has not filled the list yet.
    /// </summary>
    public static void RegisterHostedServices(IServiceCollection services)
    {
        PluginFactories.ForEach(x => { x.RegisterHostedServices(services); });
    }
}
