/*
 * Plugin entry point that tells the host what the SQL plugin offers: a service provider, one
 * parameter type with its editor and value model, and one SQL Server connection type with its
 * view. It also rebuilds SQLValueModel instances from SaveSQLValueModel and from "SQL" import
 * strings. For anything else it returns null.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections.UI;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections.UI;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.SaveModel;
using Microsoft.Extensions.DependencyInjection;

namespace ElneNia.SoltaRo.Plugin.SQL.Plugin
{
    public class SQLFactoryProvider : IPluginFactory, IPluginFactoryDatasource
    {
        public string PluginName => "SQL Provider";

        public IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger)
        {
            // GetRequiredService throws if the host has no IDatasourceRepositoryService
            // registered. The new SQLServiceProvider resolves connection names through it.
            return new SQLServiceProvider(serviceProvider.GetRequiredService<IDatasourceRepositoryService>(), logger);
        }

        /// <summary>
        /// Links the "SQL Query" parameter to connections that implement ISQLStoredConnectionRw,
        /// with ParameterEditorSQLQueryView as the editor and SQLValueModel as the value.
        /// </summary>
        public List<PluginParameterInfo> GetPluginParameterInfos()=>
            new List<PluginParameterInfo>{
                new PluginParameterInfo(this, typeof(ISQLStoredConnectionRw), "SQL Query", typeof(ParameterEditorSQLQueryView),typeof(SQLValueModel), false)
            };

        public List<PluginConnectionInfo> GetPluginConnectionInfos()=>
            new List<PluginConnectionInfo>
            {
                new PluginConnectionInfo(this, "Sql Server Provider", typeof(SqlNativeStoredConnection), typeof(SqlNativeConnectionView),"fa far fa-database")
            };

        public void RegisterHostedServices(IServiceCollection services)
        {
            // None
        }

        /// <summary>
        /// Any other save model type gives null.
        /// </summary>
        public IParameterValueModel CreateParameterInstance(ISaveParameterValueModel saveParameterValueModel)
        {
            if (saveParameterValueModel is SaveSQLValueModel model)
                return new SQLValueModel(model);
            return null;
        }

        /// <summary>
        /// Only type "SQL" is parsed, and text without "####" becomes a NoneValueModel. Other types
        /// give null.
        /// </summary>
        public Task<IParameterValueModel> ImportParameterValue(IPluginServiceProviderHostRw pluginServiceProviderHost, string type, string value)
        {
            if (type == SQLValueModel.PARSEID)
                return Task.FromResult(SQLValueModel.ParseImport(value));
            else
                return Task.FromResult<IParameterValueModel>(null);
        }
    }
}
