/*
 * Serves the Oracle plugin's shared objects: one API client, created on first use from the first
 * stored Oracle connection, and one metadata service per application name, each created once and
 * cached. A single lock guards both, and GetOracleMetadataService calls GetOracleAPI while holding
 * it. GetCalculationServices offers an Oracle calculation service only when a stored Oracle
 * connection exists; the distributor, report, export and API-parameter methods return null.
 */
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API;
using ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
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
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Oracle.Plugin;

public class OracleServiceProvider : IPluginServiceProvider, IDisposable
{
    private readonly IDatasourceRepositoryService _storedConnectionService;
    private readonly ILogger _logger;
    private readonly ICWHarLoggingFactory _harLoggingFactory;
    /// <summary>
    /// Guards both _oracleAPI and _oracleMetadataService, so each is created once even with
    /// concurrent callers.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Keyed by application name with the default string comparer, so names differing only in case
    /// get separate services.
    /// </summary>
    private Dictionary<string, IOracleMetadataService> _oracleMetadataService = new();
    private IOracleAPI _oracleAPI;

    
    public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.Both;
    
    public OracleServiceProvider(
        IDatasourceRepositoryService storedConnectionService,
        ILogger logger,
        ICWHarLoggingFactory harLoggingFactory)
    {
        _storedConnectionService = storedConnectionService;
        _logger = logger;
        _harLoggingFactory = harLoggingFactory;
        _logger.LogConstruction(this);
    }

    public IOracleAPI GetOracleAPI()
    {
        _logger.LogCall(this);
        lock (_lock)
        {
            if (_oracleAPI == null)
            {
                // Only the first stored Oracle connection is used, even if several exist.
                var connection = _storedConnectionService.GetConnections<OracleStoredConnection>(true).FirstOrDefault();
                if (connection == null)
                {
                    throw new Exception("An Oracle server connection is required");
                }

                // The client is connected once and then reused for the life of this provider;
                // later changes to stored connections don't replace it.
                _oracleAPI = connection.Connect(_logger, _harLoggingFactory);
            }

            return _oracleAPI;
        }
    }

    public IOracleMetadataService GetOracleMetadataService(string application)
    {
        _logger.LogCall(this, new Dictionary<string, string>()
        {
            { "name", application }
        });
        lock (_lock)
        {
            if (!_oracleMetadataService.ContainsKey(application))
            {
                // GetOracleAPI takes the same lock again; C# locks are re-entrant for the holding
                // thread, so this doesn't deadlock, and a missing connection throws here before
                // anything is stored.
                _oracleMetadataService[application] = new OracleMetadataService(GetOracleAPI(), application);
                // Load is blocked on while the lock is held, so every other caller waits until the
                // metadata is in; it runs on the thread pool, so its awaits don't wait for the
                // caller's (blocked) context. If Load throws, the entry is already stored and later
                // calls return the half-loaded service.
                Task.Run(_oracleMetadataService[application].Load).GetAwaiter().GetResult();
            }

            return _oracleMetadataService[application];
        }
    }

    public Task<List<IDatasourceCalculationService>> GetCalculationServices(
        SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata,
        IEvaluatorService evaluatorService)
    {
        _logger.LogCall(this);
        var services = new List<IDatasourceCalculationService>();

        // With no stored Oracle connection the list comes back empty and no client is created.
        if (_storedConnectionService.HasConnections<OracleStoredConnection>())
        {
            // Creates the client now, so a missing connection or a connect failure throws here,
            // before the calculation service is built.
            GetOracleAPI();
            var service = new OracleCalculationService(evaluatorService, this, _logger);
            services.Add(service);
        }

        return Task.FromResult(services);
    }

    public IDistributor CreateDistributor(IDistributorSettings distributorSettings, ILogger logger)
    {
        return null;
    }

    public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter)
    {
        return Task.FromResult<IParameterValueModel>(null);
    }

    public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger)
    {
        return null;
    }

    public IExportProvider CreateExportProvider(string exportProviderId, ILogger logger)
    {
        return null;
    }

    public void Dispose()
    {
        _logger.LogDisposal(this);
    }
}
