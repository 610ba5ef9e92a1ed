/*
 * Registers the Anaplan plugin with the host. It builds the plugin's service provider from
 * dependency injection and declares one connection type and one parameter type along with their
 * views. It also turns saved or imported parameter data back into AnaplanValueModel instances.
 * Save models go through the AnaplanValueModel constructor that restores the name cache, while
 * import text goes through AnaplanValueModel.ParseImport.
 */
using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Connections.UI;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Plugin;

public class AnaplanFactoryProvider : IPluginFactory, IPluginFactoryDatasource
{
    public string PluginName { get; } = "Anaplan";

    public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, Microsoft.Extensions.Logging.ILogger logger)
    {
        // GetRequiredService throws if either service is not registered, so both must be in the
        // container before the host calls this.
        return new AnaplanServiceProvider(serviceProvider.GetRequiredService<IDatasourceRepositoryService>(), logger, serviceProvider.GetRequiredService<ICWHarLoggingFactory>());
    }

    public List<PluginParameterInfo> GetPluginParameterInfos()
    {
        return
        [
            new PluginParameterInfo(this, typeof(AnaplanStoredConnection), "Anaplan Dimension", typeof(ParameterEditorAnaplanView), typeof(AnaplanValueModel))
        ];
    }

    public List<PluginConnectionInfo> GetPluginConnectionInfos()
    {
        return
        [
            new PluginConnectionInfo(this, "Anaplan", typeof(AnaplanStoredConnection), typeof(AnaplanConnectionView), "anaplan.png")
        ];
    }

    public void RegisterHostedServices(IServiceCollection services)
    {
    }

    public IParameterValueModel CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel)
    {
        // Any other save model type gives null.
        if (saveParameterValueModel is SaveAnaplanValueModel saveAnaplanValueModel)
        {
            return new AnaplanValueModel(saveAnaplanValueModel);
        }

        return null;
    }

    public Task<IParameterValueModel> ImportParameterValue(IPluginServiceProviderHostRw pluginServiceProviderHost, string type, string value)
    {
        // The type must equal "ANAPLAN" exactly; a matching type with malformed text yields
        // NoneValueModel rather than null.
        if (type == AnaplanValueModel.PARSEID)
        {
            return Task.FromResult(AnaplanValueModel.ParseImport(value));
        }

        return Task.FromResult<IParameterValueModel>(null);
    }
}
