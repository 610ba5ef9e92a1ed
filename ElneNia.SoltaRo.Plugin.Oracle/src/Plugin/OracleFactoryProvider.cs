/*
 * Registers the Oracle plugin with the host: it builds the service provider from the host's
 * dependency container, describes one parameter editor and one connection type, and turns save
 * models and imported text back into OracleValueModel instances. CreateParameterInstance and
 * ImportParameterValue are the two paths back into a live value, one from a saved object and one
 * from an export string.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Connections.UI;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API;
using ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Oracle.Plugin;

public class OracleFactoryProvider : IPluginFactory, IPluginFactoryDatasource
{
    public string PluginName => "Oracle";

    public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger)
    {
        // GetRequiredService throws if either service is not registered, so the provider cannot be
        // built without a datasource repository and the logging factory.
        return new OracleServiceProvider(serviceProvider.GetRequiredService<IDatasourceRepositoryService>(),
            logger, serviceProvider.GetRequiredService<ICWHarLoggingFactory>()); ;
    }

    public List<PluginParameterInfo> GetPluginParameterInfos()
    {
        return
        [
            new(this, typeof(OracleStoredConnection),
                "Oracle SmartView Dimension", typeof(ParameterEditorOracleDimensionView),
                typeof(OracleValueModel), false)
        ];
    }

    public List<PluginConnectionInfo> GetPluginConnectionInfos()
    {
        return
        [
            new(this,
                "Oracle SmartView",
                typeof(OracleStoredConnection),
                typeof(OracleConnectionView),
                "Oracle.png")
        ];
    }

    public void RegisterHostedServices(IServiceCollection services)
    {
    }

    public IParameterValueModel CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel)
    {
        switch (saveParameterValueModel)
        {
            // Only SaveOracleValueModel is matched; any other save model falls through to null.
            case SaveOracleValueModel saveModel:
                return new OracleValueModel(saveModel);
        }

        return null;
    }

    public Task<IParameterValueModel> ImportParameterValue(IPluginServiceProviderHostRw pluginServiceProviderHost,
        string type, string value)
    {
        switch (type)
        {
            // The type must equal "ORACLE" exactly, as a case-sensitive string switch; the value
            // is passed to ParseImport unchanged.
            case OracleValueModel.PARSEID:
                return Task.FromResult(OracleValueModel.ParseImport(value));
        }

        // For an unknown type this returns a Task holding null.
        return Task.FromResult<IParameterValueModel>(null);
    }
}
