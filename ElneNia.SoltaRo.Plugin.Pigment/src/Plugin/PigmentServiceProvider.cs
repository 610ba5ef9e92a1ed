/*
 * Provides the Pigment services for one host. It lazily creates a single API client and a single
 * data provider on top of it, then caches both in fields under one lock, so concurrent callers
 * share the same instances. GetPigmentDataProvider calls GetPigmentAPI while already holding the
 * lock, which works because a C# lock can be re-entered by the thread that holds it. A calculation
 * service is handed out only when a stored Pigment connection exists. The distributor, report
 * provider, export provider and API parameter methods return null, and Dispose only logs.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Data;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;

#endregion

namespace ElneNia.SoltaRo.Plugin.Pigment.Plugin;

public class PigmentServiceProvider : IPluginServiceProvider, IDisposable
{
	private readonly IDatasourceRepositoryService _storedConnectionService;
	private readonly ILogger _logger;
	private readonly ICWHarLoggingFactory _harLoggingFactory;
	private readonly object _lock = new();
	/// <summary>
	/// Both cached fields are set at most once and never cleared afterwards.
	/// </summary>
	private IPigmentAPI _pigmentAPI;
	private IPigmentDataProvider _pigmentDataProvider;

	public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.RestV2;

	public PigmentServiceProvider(
		IDatasourceRepositoryService storedConnectionService,
		ILogger logger,
		ICWHarLoggingFactory harLoggingFactory)
	{
		_storedConnectionService = storedConnectionService;
		_logger = logger;
		_harLoggingFactory = harLoggingFactory;

		_logger.LogConstruction(this);
	}

	public IPigmentAPI GetPigmentAPI()
	{
		_logger.LogCall(this);

		lock (_lock)
		{
			// Because of ??=, Connect runs only while the field is still null. If no connection is
			// stored, or Connect returns null, the method throws and the field stays null, so a
			// later call tries again. An exception thrown by Connect itself passes straight to the
			// caller.
			_pigmentAPI ??= _storedConnectionService
				.GetConnection<PigmentStoredConnection>()?
				.Connect(_logger, _harLoggingFactory)
				?? throw new Exception("A Pigment server connection is required");

			return _pigmentAPI;
		}
	}


	public IPigmentDataProvider GetPigmentDataProvider()
	{
		_logger.LogCall(this);

		lock (_lock)
		{
			// The data provider is built over the cached API client, so it shares that client's
			// connection. Any exception from GetPigmentAPI propagates and leaves this field null.
			_pigmentDataProvider ??= new PigmentDataProvider(GetPigmentAPI(), _logger);

			return _pigmentDataProvider;
		}
	}

	public Task<List<IDatasourceCalculationService>> GetCalculationServices(
		SerializableMetadataModel jobMetadata,
		SerializableMetadataModel contactMetadata,
		IEvaluatorService evaluatorService)
	{
		_logger.LogCall(this);

		var services = new List<IDatasourceCalculationService>();

		// Checking for a connection first means a host without Pigment gets an empty list instead
		// of the exception that GetPigmentAPI would throw.
		if (_storedConnectionService.HasConnections<PigmentStoredConnection>())
		{
			var pigmentCalculationService = new PigmentCalculationService(
				evaluatorService,
				GetPigmentDataProvider(),
				_logger
			);
			services.Add(pigmentCalculationService);
		}

		// Nothing here is awaited, so the list is returned as an already completed Task.
		return Task.FromResult(services);
	}

	public IDistributor CreateDistributor(
		IDistributorSettings distributorSettings,
		ILogger logger)
	{
		// Nothing
		return null;
	}

	public Task<IParameterValueModel> ResolveApiParameter(
		ApiParameter apiParameter)
	{
		return Task.FromResult<IParameterValueModel>(null);
	}

	public IReportProvider CreateReportProvider(
		ISourceReportProviderSettings providerSetting,
		ILogger logger)
	{
		// Nothing
		return null;
	}

	public IExportProvider CreateExportProvider(
		string exportProviderId,
		ILogger logger)
	{
		// Nothing
		return null;
	}

	public void Dispose()
	{
		_logger.LogDisposal(this);
	}
}
