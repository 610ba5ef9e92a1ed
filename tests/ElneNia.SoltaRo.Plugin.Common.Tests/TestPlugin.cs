using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneNia.SoltaRo.Plugin.Common.Tests;

/// <summary>
/// A datasource plugin as the host registers one: it turns saved list values into live ones.
/// </summary>
public class TestPluginFactory(string name) : IPluginFactory, IPluginFactoryDatasource
{
    public string PluginName => name;
    public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger) => null;
    public void RegisterHostedServices(IServiceCollection services) { }

    public IParameterValueModel CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel) =>
        saveParameterValueModel is SaveListValueModel list ? new ListValueModel(list) : null;

    public Task<IParameterValueModel> ImportParameterValue(IPluginServiceProviderHostRw host, string type, string value) =>
        Task.FromResult<IParameterValueModel>(type == ListValueModel.PARSEID ? ListValueModel.ParseImport(value) : null);

    public List<PluginParameterInfo> GetPluginParameterInfos() => [];
    public List<PluginConnectionInfo> GetPluginConnectionInfos() => [];
}

/// <summary>
/// Metadata of a plugin, stored in a job's metadata under its own serialized name.
/// </summary>
public class TestPluginMetadata : ISerializableType
{
    public string SerializedName => "TestPluginMetadata";
    public string Region { get; set; }
}

public static class TestHost
{
    /// <summary>
    /// The start of the host: the first list of plugins is registered, a second call adds none.
    /// </summary>
    public static void Start()
    {
        PluginFactoryService.Initialize([new TestPluginFactory("First")], NullLogger.Instance);
        PluginFactoryService.Initialize([new TestPluginFactory("Second")], NullLogger.Instance);
    }
}
