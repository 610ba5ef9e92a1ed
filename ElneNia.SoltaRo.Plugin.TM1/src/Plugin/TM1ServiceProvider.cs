/*
 * Hands out cached TM1 providers, one per server name, for a plugin that only logs on: its
 * calculation, parameter, report, export and distributor hooks return empty lists or null.
 * Connections come from the datasource repository as impersonating stored connections. Each is
 * logged on once and kept, with its session, until the repository raises its connections-changed
 * event. Cache writes in the event handler and in both lookups run under one lock. A server whose
 * log-on once failed is answered with null until that event clears the failure list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata;
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider;
using ElneNia.TM1.REST.Server;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.Plugin.TM1.Plugin {
    public class TM1ServiceProvider : IPluginServiceProvider {
        private readonly ILogger _logger;

        private readonly ICWHarLoggingFactory _harLoggingFactory;

        private readonly IDatasourceRepositoryService _datasourceRepositoryService;

        private readonly object _lock = new object();

        private readonly Dictionary<string, ITM1SubsetService> _tm1SubsetServices = new Dictionary<string, ITM1SubsetService>();
        /// <summary>
        /// Keys are case-insensitive, so "Finance" and "FINANCE" share one provider and one
        /// logged-on session.
        /// </summary>
        private readonly Dictionary<string, ITM1Provider> _tm1RestClientWrappers = new Dictionary<string, ITM1Provider>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names of servers whose log-on threw; GetTM1Provider returns null for them without
        /// retrying until OnConnectionsChanged clears this list.
        /// </summary>
        private readonly List<string> _tm1FailedCreateServers = new List<string>();
        /// <summary>
        /// Every session opened by GetTM1Provider, kept so that the event handler and Dispose can
        /// disconnect them.
        /// </summary>
        private readonly List<IServer> _tm1LoggedOnServers = new List<IServer>();

        /// <summary>
        /// Connections looked up by GetMetadataProperty; a null lookup result is cached as well.
        /// </summary>
        private readonly Dictionary<string, TM1StoredImpersonatingConnection> _connectionCache = new Dictionary<string, TM1StoredImpersonatingConnection>();
        
        public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.HttpClient;

        public TM1ServiceProvider(IDatasourceRepositoryService datasourceRepositoryService, ILogger logger, ICWHarLoggingFactory harLoggingFactory) {
            _logger = logger;
            _harLoggingFactory = harLoggingFactory;

            _datasourceRepositoryService = datasourceRepositoryService;
            _datasourceRepositoryService.OnConnectionsChanged += _datasourceRepositoryService_OnConnectionsChanged;

            ContextualLoggerUtils.LogConstruction(_logger, this);
        }

        /// <summary>
        /// Drops every cached provider, connection and failure, so the next lookup reads the
        /// changed repository and retries servers that failed before. Sessions are disconnected
        /// before the list is emptied, and a failing Disconnect is ignored so the rest still run.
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
        /// Loads the connection once per exact server name, because this cache is case-sensitive,
        /// and reads the flag from it. If the lookup gave null, defaultValue is returned.
        /// </summary>
        public bool GetMetadataProperty(string serverName, string name, bool defaultValue) {
            ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> {{"name", serverName}});
            lock (_lock) {
                if (!_connectionCache.ContainsKey(serverName)) {
                    var connection = _datasourceRepositoryService.GetConnection<TM1StoredImpersonatingConnection>(serverName);
                    _connectionCache[serverName] = connection;
                }
            }
            return _connectionCache[serverName]?.GetMetadataProperty(name, defaultValue) ?? defaultValue;
        }

        public ITM1Provider GetTM1Provider(string serverName) {
            ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> {{"name", serverName}});
            // The name is lowercased before use, so the failure list and the cache keys hold it in
            // lower case.
            serverName = serverName.ToLower();
            lock (_lock) {
                // Short-circuits earlier failures: the repository is not asked again and no new
                // log-on is tried.
                if (_tm1FailedCreateServers.Contains(serverName, StringComparer.OrdinalIgnoreCase)) {
                    return null;
                }

                if (!_tm1RestClientWrappers.ContainsKey(serverName)) {
                    try {
                        var connection = _datasourceRepositoryService.GetConnection<TM1StoredImpersonatingConnection>(serverName);
                        if (connection == null)
                            throw new Exception("Failed to load PA Provider system '" + serverName + "'");

                        // Log-on happens inside the lock, so concurrent callers for any server
                        // wait for it. The session is recorded before it is wrapped, so it can be
                        // disconnected later.
                        var tm1 = connection.Connect(ApiConnectionType, _logger, _harLoggingFactory, null);
                        _tm1LoggedOnServers.Add(tm1);
                        _tm1RestClientWrappers[serverName] = new TM1Provider(tm1, connection);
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

        // This variant logs on for user lists only: it calculates nothing and offers no
        // parameters, report providers or exports; TM1ServiceProviderRw does those.
        public Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService) {
            return Task.FromResult(new List<IDatasourceCalculationService>());
        }

        public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter) {
            return Task.FromResult<IParameterValueModel>(null);
        }

        public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger) {
            return null;
        }

        public IExportProvider CreateExportProvider(string exportId, ILogger logger) {
            return null;
        }

        public IDistributor CreateDistributor(IDistributorSettings distributorSettings, ILogger logger) {
            return null;
        }

        /// <summary>
        /// Disposes the subset services and disconnects each session, ignoring disconnect errors so
        /// that one failure does not stop the others.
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
