/*
 * Per-host SQL service. It maps a stored connection's friendly name to a cached SQLProviderRw,
 * supplies the SQL calculation service, and turns API parameters of type SQLQuery into
 * SQLValueModel. It offers no distributor, report provider or export provider. All callers share
 * the cache, including UI code that calls in from background tasks, so access goes through a lock.
 */
using System;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.SQL.Services.API;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.Plugin.SQL.Plugin
{
    public class SQLServiceProvider : IPluginServiceProvider
    {
        private readonly IDatasourceRepositoryService _storedConnectionService;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards _sqlServiceCache, since Dictionary is not safe for concurrent writers.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by friendly name. Entries are never removed.
        /// </summary>
        private readonly Dictionary<string, ISQLProviderRw> _sqlServiceCache = new Dictionary<string, ISQLProviderRw>();
        public ConnectionTypeEnum ApiConnectionType {get;set;} = ConnectionTypeEnum.SQL;

        public SQLServiceProvider(IDatasourceRepositoryService storedConnectionService, ILogger logger)
        {
            _storedConnectionService = storedConnectionService;
            _logger = logger;
            _logger.LogConstruction(this);
        }

        public ISQLProviderRw GetSQLProvider(string friendlyName)
        {
            _logger.LogCall(this, new Dictionary<string,string>{{"name",friendlyName}});
            lock (_lock)
            {
                // The lookup runs on every call, even on a cache hit, so a name whose stored
                // connection no longer resolves throws even though a provider is cached.
                var connection = _storedConnectionService.GetConnection<ISQLStoredConnectionRw>(friendlyName);
                if (connection == null)
                    throw new Exception($"Failed to load SQL Provider for '{friendlyName}'");
                if (!_sqlServiceCache.ContainsKey(friendlyName))
                    _sqlServiceCache[friendlyName] = new SQLProviderRw(connection);
                return _sqlServiceCache[friendlyName];
            }
        }

        public Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService)
        {
            _logger.LogCall(this);
            // Builds a new SQLCalculationService with the given evaluator on every call.
            return Task.FromResult(new List<IDatasourceCalculationService>
            {
                new SQLCalculationService(evaluatorService)
            });
        }

        public IDistributor CreateDistributor(IDistributorSettings distributorSettings, ILogger logger)=>
            null;

        public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter)
        {
            // Connection is the friendly name and Value is the query text. Other parameter types
            // give null.
            if (apiParameter.Type == ApiParameterTypeEnum.SQLQuery)
                return Task.FromResult<IParameterValueModel>(new SQLValueModel(apiParameter.Connection,apiParameter.Value));
            else
                return Task.FromResult<IParameterValueModel>(null);
        }

        public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger) =>
            null;

        public IExportProvider CreateExportProvider(string exportId, ILogger logger)=>
            null;

        public void Dispose()
        {
            // Only logs. Cached providers and their connections are left as they are.
            _logger.LogDisposal(this);
        }
    }
}
