/*
 * Gives the Anaplan plugin its API client and data provider. Each is created once, on first use,
 * from the stored Anaplan connection and then reused by later calls on this instance. Both caches
 * share one lock, and the data provider is always built on top of the cached API client, so it
 * needs the same connection. Calculation services are offered only while a stored Anaplan
 * connection exists. Distributors, report providers, export providers and API parameter resolution
 * are not supplied here and return null.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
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

namespace ElneNia.SoltaRo.Plugin.Anaplan.Plugin;

public class AnaplanServiceProvider : IPluginServiceProvider
{
    private readonly IDatasourceRepositoryService _storedConnectionService;
    private readonly ILogger _logger;
    private readonly ICWHarLoggingFactory _harLoggingFactory;
    /// <summary>
    /// Guards both _anaplanAPI and _anaplanDataProvider, so concurrent first calls create a single
    /// instance of each.
    /// </summary>
    private readonly object _lock = new();

    private IAnaplanAPI _anaplanAPI;
    private IAnaplanDataProvider _anaplanDataProvider;

    public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.Live;

    public AnaplanServiceProvider(IDatasourceRepositoryService storedConnectionService, ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        _storedConnectionService = storedConnectionService;
        _logger = logger;
        _harLoggingFactory = harLoggingFactory;
        _logger.LogConstruction(this);
    }

    public IAnaplanAPI GetAnaplanApi()
    {
        _logger.LogCall(this);

        lock (_lock)
        {
            // Once set, the client is kept for the provider's lifetime; if Connect throws, the
            // field stays null and the next call tries again.
            if (_anaplanAPI == null)
            {
                AnaplanStoredConnection connection = _storedConnectionService.GetConnection<AnaplanStoredConnection>();

                if (connection == null)
                {
                    // Thrown when no Anaplan connection is stored; GetAnaplanDataProvider and
                    // everything built on it fail the same way.
                    throw new Exception("An Anaplan server connection is required");
                }

                _anaplanAPI = connection.Connect(_logger, _harLoggingFactory);
            }

            return _anaplanAPI;
        }
    }

    public IAnaplanDataProvider GetAnaplanDataProvider()
    {
        _logger.LogCall(this);

        lock(_lock)
        {
            if (_anaplanDataProvider == null)
            {
                // GetAnaplanApi takes _lock again on this thread, which a C# lock allows because
                // it is reentrant.
                _anaplanDataProvider = new AnaplanDataProvider(GetAnaplanApi(), _logger);
            }

            return _anaplanDataProvider;
        }
    }

    public Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService)
    {
        _logger.LogCall(this);

        List<IDatasourceCalculationService> result = [];

        // Checking for connections first keeps GetAnaplanApi from throwing; without one, the list
        // comes back empty.
        if (_storedConnectionService.HasConnections<AnaplanStoredConnection>())
        {
            IAnaplanDataProvider dataProvider = GetAnaplanDataProvider();
            AnaplanCalculationService anaplanCalculationService = new(evaluatorService, dataProvider, _logger);

            result.Add(anaplanCalculationService);
        }

        return Task.FromResult(result);
    }

    public IDistributor CreateDistributor(IDistributorSettings distributorSettings, Microsoft.Extensions.Logging.ILogger logger)
    {
        return null;
    }

    public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter)
    {
        return Task.FromResult<IParameterValueModel>(null);
    }

    public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, Microsoft.Extensions.Logging.ILogger logger)
    {
        return null;
    }

    public IExportProvider CreateExportProvider(string exportProviderId, Microsoft.Extensions.Logging.ILogger logger)
    {
        return null;
    }

    public void Dispose()
    {
        // Only logs the disposal.
        _logger.LogDisposal(this);
    }
}
