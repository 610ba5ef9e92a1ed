/*
 * Plugs the Adaptive datasource into the host. It names the plugin, builds the plugin's service
 * provider from services resolved out of the host container, and describes the single parameter
 * type and single connection type it offers, together with their views and models. The host can
 * then rebuild live parameter models through this same object, either from saved models or from
 * imported type and value pairs. The object keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections.UI;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Plugin
{
    public class AdaptiveFactoryProvider : IPluginFactory, IPluginFactoryDatasource
    {
        public string PluginName => "Workday";

        /// <summary>
        /// GetRequiredService throws if any of the three services is not registered, so the host
        /// must register them before asking for this provider. The logger is passed through
        /// unchanged.
        /// </summary>
        public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger)
        {
            var datasourceMgmt = serviceProvider.GetRequiredService<IDatasourceRepositoryService>();
            var settingsMgmt = serviceProvider.GetRequiredService<ISettingsRepositoryService>();
            var cwHarLogging = serviceProvider.GetRequiredService<ICWHarLoggingFactory>();

            return new AdaptiveServiceProvider(datasourceMgmt, settingsMgmt, cwHarLogging, logger);
        }
        /// <summary>
        /// Lists one parameter kind: values stored against an AdaptiveStoredConnection, edited in
        /// ParameterEditorWADimensionView and held at runtime as AIValueModel.
        /// </summary>
        public List<PluginParameterInfo> GetPluginParameterInfos()
        {
            return new List<PluginParameterInfo>()
            {
                new PluginParameterInfo(this,
                                        typeof(AdaptiveStoredConnection),
                                        "Workday Adaptive Dimension",
                                        typeof(ParameterEditorWADimensionView),
                                        typeof(AIValueModel),
                                        false),
            };
        }

        /// <summary>
        /// Lists one connection kind, shown with the workday.png icon and edited in
        /// WorkdayConnectionView.
        /// </summary>
        public List<PluginConnectionInfo> GetPluginConnectionInfos()
        {
            return new List<PluginConnectionInfo>()
            {
                new PluginConnectionInfo(pluginFactory: this,
                                        pluginConnectionTypeName: "Workday Adaptive Planning",
                                        typeof(AdaptiveStoredConnection),
                                        typeof(WorkdayConnectionView),
                                        "workday.png"),
            };

        }

        /// <summary>
        /// Registers nothing, so the plugin adds no hosted services to the container.
        /// </summary>
        public void RegisterHostedServices(IServiceCollection services)
        {
        }
        public IParameterValueModel CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel)
        {
            // Only SaveAIValueModel is recognised. Any other save model, or null, falls through
            // and yields null, so callers must check the result.
            if (saveParameterValueModel is SaveAIValueModel saveAIValueModel)
            {
                return new AIValueModel(saveAIValueModel);
            }

            return null;
        }

        public async Task<IParameterValueModel> ImportParameterValue(IPluginServiceProviderHostRw pluginServiceProviderHost, string type, string value)
        {
            // The type tag is compared exactly and case-sensitively, so "aidim" does not match and
            // the method returns null.
            if (type == "AIDIM")
            {
                return await AIValueModel.ParseImport(value, pluginServiceProviderHost);
            }

            return null;
        }
    }
}
