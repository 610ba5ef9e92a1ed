/*
 * Caches per-server TM1 providers and subset services built from stored connections. It is also
 * the plugin's factory for calculation services, API parameter values, app-folder report providers
 * and the cube export. Providers and subset services are created on first request under one lock.
 * They live until the repository's connections-changed event, which disposes the subset services,
 * disconnects the sessions and empties every cache. ExportTm1CubeService receives this instance
 * and calls GetTM1Provider. ResolveApiParameter goes through GetPASubsetService, which tests the
 * connection on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.IO;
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
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Export;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata;
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider;
using ElneNia.TM1.REST.Server;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.Plugin.TM1.Plugin {
    public class TM1ServiceProviderRw : IPluginServiceProvider {
        private readonly ILogger _logger;

        private readonly ICWHarLoggingFactory _harLoggingFactory;

        private readonly IDatasourceRepositoryService _datasourceRepositoryService;

        private readonly object _lock = new object();

        private readonly Dictionary<string, ITM1SubsetService> _tm1SubsetServices = new Dictionary<string, ITM1SubsetService>();
        /// <summary>
        /// Keys are case-insensitive, so a server name in any casing maps to one provider and one
        /// session.
        /// </summary>
        private readonly Dictionary<string, ITM1ProviderRw> _tm1RestClientWrappers = new Dictionary<string, ITM1ProviderRw>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lowercased names of servers whose log-on failed; they stay here until the
        /// connections-changed event.
        /// </summary>
        private readonly List<string> _tm1FailedCreateServers = new List<string>();
        private readonly List<IServer> _tm1LoggedOnServers = new List<IServer>();

        /// <summary>
        /// Filled only by GetMetadataProperty, keyed by the exact name; null lookup results are
        /// cached too.
        /// </summary>
        private readonly Dictionary<string, TM1StoredConnection> _connectionCache = new Dictionary<string, TM1StoredConnection>();

        public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.HttpClient;

        public TM1ServiceProviderRw(IDatasourceRepositoryService datasourceRepositoryService, ILogger logger, ICWHarLoggingFactory harLoggingFactory) {
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;

            _datasourceRepositoryService = datasourceRepositoryService;
            _datasourceRepositoryService.OnConnectionsChanged += _datasourceRepositoryService_OnConnectionsChanged;

            ContextualLoggerUtils.LogConstruction(_logger, this);
        }

        /// <summary>
        /// Clears the caches under the lock, so the locked lookups never see half-cleared state.
        /// After this, a server that failed before is tried again on its next request.
        /// </summary>
        private void _datasourceRepositoryService_OnConnectionsChanged() {
            lock (_lock) {
                _tm1SubsetServices.Values.ToList().ForEach(x => x.SafeDispose());
                _tm1SubsetServices.Clear();
                _tm1FailedCreateServers.Clear();
                _tm1RestClientWrappers.Clear();
                _connectionCache.Clear();

                foreach (var tm1 in _tm1LoggedOnServers) {
                    try {tm1.Disconnect();} catch {}
                }
                _tm1LoggedOnServers.Clear();
            }
        }

        /// <summary>
        /// Returns defaultValue when the repository has no connection for the name; otherwise
        /// returns the connection's own answer for the property.
        /// </summary>
        public bool GetMetadataProperty(string serverName, string name, bool defaultValue) {
            ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> {{"name", serverName}});
            lock (_lock) {
                if (!_connectionCache.ContainsKey(serverName)) {
                    var connection = _datasourceRepositoryService.GetConnection<TM1StoredConnection>(serverName);
                    _connectionCache[serverName] = connection;
                }
            }
            return _connectionCache[serverName]?.GetMetadataProperty(name, defaultValue) ?? defaultValue;
        }

        /// <summary>
        /// Unlike GetTM1Provider, this keeps no failure list and throws instead of returning null.
        /// The repository is asked on every call, the subset service is built once per exact name,
        /// and TestConnection runs on each call before the cached service is returned.
        /// </summary>
        public ITM1SubsetService GetPASubsetService(string name) {
            ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> {{"name", name}});
            lock (_lock) {
                var connection = _datasourceRepositoryService.GetConnection<TM1StoredConnection>(name);
                if (connection == null)
                    throw new Exception("Failed to load PA Provider system '" + name + "'");

                if (!_tm1SubsetServices.ContainsKey(name)) {
                    _tm1SubsetServices[name] = new TM1SubsetService(connection, _logger, _harLoggingFactory);
                }

                _tm1SubsetServices[name].TestConnection();

                return _tm1SubsetServices[name];
            }
        }

        public ITM1ProviderRw GetTM1Provider(string serverName) {
            ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> {{"name", serverName}});
            // Lowercasing makes the failure list and the cache hold one spelling per server.
            serverName = serverName.ToLower();
            lock (_lock) {
                if (_tm1FailedCreateServers.Contains(serverName, StringComparer.OrdinalIgnoreCase)) {
                    return null;
                }

                if (!_tm1RestClientWrappers.ContainsKey(serverName)) {
                    try {
                        var connection = _datasourceRepositoryService.GetConnection<TM1StoredConnection>(serverName);
                        if (connection == null)
                            throw new Exception("Failed to load PA Provider system '" + serverName + "'");

                        // The session is added to _tm1LoggedOnServers before it is wrapped, so
                        // Dispose and the event handler can disconnect it.
                        var tm1 = connection.Connect(ApiConnectionType, _logger, _harLoggingFactory);
                        _tm1LoggedOnServers.Add(tm1);
                        _tm1RestClientWrappers[serverName] = new TM1ProviderRw(tm1, connection);
                    }
                    catch (Exception e) {
                        _logger.LogError(e, "Error logging onto server " + serverName);
                        _tm1FailedCreateServers.Add(serverName);
                        return null;
                    }
                }

                return _tm1RestClientWrappers[serverName];
            }
        }

        public Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService) {
            ContextualLoggerUtils.LogCall(_logger, this);
            var result = new List<IDatasourceCalculationService>();
            // At most one calculation service is returned, and only when the repository holds any
            // TM1 stored connection; otherwise the list is empty.
            if (_datasourceRepositoryService.HasConnections<TM1StoredConnection>()) {
                result.Add(new TM1CalculationService(this, evaluatorService));
            }
            return Task.FromResult(result);
        }

        public IDistributor CreateDistributor(IDistributorSettings distributorSettings, ILogger logger) {
            return null;
        }

        public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter) {
            // Accepts a subset value only if the dimension has a subset of that name, compared
            // case-insensitively: "Budget" matches a subset "budget". An unknown name gives null.
            if (apiParameter.Type == ApiParameterTypeEnum.Subset) {
                var elems = GetPASubsetService(apiParameter.Server).GetSubsets(apiParameter.Dimension);
                if (!elems.Select(x => x.ToLower()).Any(x => x == apiParameter.Value.ToLower())) {
                    return null;
                }
                return Task.FromResult(new SubsetValueModel(apiParameter.Server, apiParameter.Dimension, apiParameter.Value) as IParameterValueModel);
            }

            if (apiParameter.Type == ApiParameterTypeEnum.MDX) {
                // The elements are fetched and discarded, so an MDX statement that makes this call
                // throw stops the parameter from being created. The model then stores only the
                // server, the statement and the alias.
                GetPASubsetService(apiParameter.Server).GetElementsInfoFromMdx(apiParameter.Value, apiParameter.Dimension, apiParameter.Alias, false);
                return Task.FromResult(new MDXValueModel(apiParameter.Server, apiParameter.Value, apiParameter.Alias) as IParameterValueModel);
            }

            // Repeater MDX is not run here; the model just carries it along with its repeat
            // parameter.
            if (apiParameter.Type == ApiParameterTypeEnum.MdxRepeater) {
                return Task.FromResult(new MDXRepeaterValueModel(apiParameter.Server, apiParameter.Value, apiParameter.Alias, apiParameter.RepeatParameter) as IParameterValueModel);
            }

            // Any other parameter type is not resolved here.
            return null;
        }

        public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger) {
            // Only app-folder settings are handled; the report provider gets the repository and
            // this instance.
            if (providerSetting is AppFolderReportProviderSettings appFolderReportProviderSettings) {
                return new AppFolderReportProvider(appFolderReportProviderSettings, _datasourceRepositoryService, this);
            }

            return null;
        }

        public IExportProvider CreateExportProvider(string exportId, ILogger logger) {
            // The ID is matched by exact string, and the service gets this provider so it can look
            // up servers by name.
            if (exportId == ExportTm1CubeService.ExportId) {
                return new ExportTm1CubeService(this, _logger);
            }

            return null;
        }

        /// <summary>
        /// Disposes each subset service and disconnects each logged-on session, swallowing
        /// disconnect errors.
        /// </summary>
        public void Dispose() {
            ContextualLoggerUtils.LogDisposal(_logger, this);
            _tm1SubsetServices.Values.ToList().ForEach(x => x.SafeDispose());

            foreach (var tm1 in _tm1LoggedOnServers) {
                try { tm1.Disconnect(); } catch { }
            }
        }
    }
}
