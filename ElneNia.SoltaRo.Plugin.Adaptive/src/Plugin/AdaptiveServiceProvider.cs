/*
 * Supplies the adaptive data source's services to the plugin host: it loads Adaptive Planning
 * metadata, caches it, and builds calculation services and API parameter values on top of it.
 * Metadata is held in memory and in the stored connection's metadata file, each reused only while
 * younger than the connection's freshness window, and reloaded from the API otherwise. Callers
 * passing access rules get metadata with dimension security applied, cached per hash of the rules
 * until the next reload. GetCalculationServices and ResolveApiParameter both go through
 * GetAdaptiveMetadata, and every API client comes from GetAdaptiveApi using the stored connection.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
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
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Plugin
{
	public class AdaptiveServiceProvider : IPluginServiceProvider, IDisposable
	{
		private readonly IDatasourceRepositoryService _storedConnectionService;
		private readonly ISettingsRepositoryService _settingsService;

		/// <summary>
		/// Passed to the stored connection in GetAdaptiveApi to choose how the API client connects.
		/// </summary>
		public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.ApiServer;
		private readonly ICWHarLoggingFactory _harLoggingFactory;

		private readonly ILogger _logger;

		/// <summary>
		/// In-memory copy of the metadata without any access rules applied; its AsOfDate decides
		/// whether it is still fresh.
		/// </summary>
		private AdaptiveMetadata _adaptiveUnsecuredMetadata = null;
		/// <summary>
		/// Secured metadata keyed by a hash of the serialized access rules; cleared whenever the
		/// unsecured metadata is reloaded from the API.
		/// </summary>
		private readonly Dictionary<string, AdaptiveMetadata> _adaptiveMetadataCache = new Dictionary<string, AdaptiveMetadata>();
		/// <summary>
		/// Static, so one gate is shared by every provider instance and only one caller at a time
		/// reads, reloads or secures metadata.
		/// </summary>
		private static readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

		public AdaptiveServiceProvider(IDatasourceRepositoryService datasourceRepositoryService, ISettingsRepositoryService settingsService,
			ICWHarLoggingFactory harLoggingFactory, ILogger logger)
		{
			_storedConnectionService = datasourceRepositoryService;
			_settingsService = settingsService;
			_harLoggingFactory = harLoggingFactory;
			_logger = logger;

			_logger.LogConstruction(this);
		}

		public async Task ForceReloadAdaptiveMetadata()
		{
			_logger.LogCall(this, null, nameof(ForceReloadAdaptiveMetadata));

			// With no stored connection nothing is loaded, so GetAdaptiveMetadata then fails with
			// "Unable to load metadata".
			if (!_storedConnectionService.HasConnections<AdaptiveStoredConnection>())
			{
				return;
			}
			var connection = _storedConnectionService.GetConnection<AdaptiveStoredConnection>();

			if (connection == null)
			{
				throw new Exception("A Workday Adaptive Planning server connection is required");
			}

			_adaptiveUnsecuredMetadata = await GetAdaptiveApi().GetAdaptiveMetadata(CancellationToken.None);
			// Persists the fresh metadata so later calls, and other instances, can reuse it
			// without calling the API.
			_storedConnectionService.SetMetadata(connection, "adaptive-metadata.json", _adaptiveUnsecuredMetadata);
		}

		public DateTime? GetAdaptiveMetadataDate(string name)
		{
			_logger.LogCall(this, new Dictionary<string, string> { { nameof(name), name } });

			var authConnection = _storedConnectionService.GetConnection<AdaptiveStoredConnection>(name);

			if (authConnection == null)
			{
				return null;
			}

			var metadata = _storedConnectionService.GetMetadata<AdaptiveMetadata>(authConnection, "adaptive-metadata.json");

			return metadata?.AsOfDate;
		}

		public async Task<AdaptiveMetadata?> GetAdaptiveMetadata(List<SaveAdaptiveAccessRule>? accessRules = null)
		{
			_logger.LogCall(this);

            #region Setup

            // Load connection
            var connection = _storedConnectionService.GetConnection<AdaptiveStoredConnection>();

            if (connection == null)
            {
                throw new Exception("A Workday Adaptive Planning server connection is required");
            }

			// Freshness window in hours, with 24 as the fallback; for example metadata 23.5 hours
			// old is reused and 24 hours old is not.
			var hours = connection.GetMetadataProperty(AdaptiveStoredConnection.MetadataFreshnessHours, 24);
			var hasAccessRules = accessRules != null && accessRules.Any();
			// Unsecured requests with fresh in-memory metadata return here without waiting on the
			// semaphore.
			if(!hasAccessRules)
			{
				if(_adaptiveUnsecuredMetadata != null)
				{
					if (DateTime.Now.Subtract(_adaptiveUnsecuredMetadata.AsOfDate).TotalHours < hours)
					{
						return _adaptiveUnsecuredMetadata;
					}
				}
			}


            await _semaphoreSlim.WaitAsync();
			try
			{
				#endregion

				// Load cached metadata
				if (_adaptiveUnsecuredMetadata == null || !(DateTime.Now.Subtract(_adaptiveUnsecuredMetadata.AsOfDate).TotalHours < hours))
				{
					try
					{
						// A read or deserialization failure is logged and treated like a missing
						// file, so the code falls through to an API reload.
						var cachedAdaptiveMetadata = _storedConnectionService.GetMetadata<AdaptiveMetadata>(connection, "adaptive-metadata.json");

						if (cachedAdaptiveMetadata != null)
						{
							if (DateTime.Now.Subtract(cachedAdaptiveMetadata.AsOfDate).TotalHours < hours)
							{
								_adaptiveUnsecuredMetadata = cachedAdaptiveMetadata;
							}
						}
					}
					catch (Exception exception)
					{
						//cache serialization error
						//continue
						_logger.LogError(exception, "Cache deserialization error");
					}
				}

				// Load new metadata
				if (_adaptiveUnsecuredMetadata == null || !(DateTime.Now.Subtract(_adaptiveUnsecuredMetadata.AsOfDate).TotalHours < hours))
				{
					await ForceReloadAdaptiveMetadata();
					// Secured copies were built from the old metadata, so they are dropped to be
					// rebuilt from the reloaded data.
					_adaptiveMetadataCache.Clear();
				}

				if (_adaptiveUnsecuredMetadata == null)
				{
					throw new Exception("Unable to load metadata");
				}

				if (hasAccessRules)
				{
					// Rules that serialize identically share one entry; the same rules in a
					// different order give a different hash and a separate entry.
					var hash = HashUtils.Hash(JsonConvert.SerializeObject(accessRules!.ToList()));
					if (!_adaptiveMetadataCache.ContainsKey(hash))
					{
						// Security is computed from the in-memory unsecured metadata, then applied
						// to the metadata object read from the stored file, and that object is
						// cached under the hash.
						List<DimensionSecurity> dimensionSecurities = AdaptiveMetadata.GetDimensionSecurity(_adaptiveUnsecuredMetadata, accessRules);
						var md = _storedConnectionService.GetMetadata<AdaptiveMetadata>(connection, "adaptive-metadata.json");
						md.SetDimensionSecurity(dimensionSecurities);
						_adaptiveMetadataCache[hash] = md;
					}
					return _adaptiveMetadataCache[hash];
				}


				// Return the metadata
				return _adaptiveUnsecuredMetadata;
			}
			finally
			{
				_semaphoreSlim.Release();
			}
		}

		public IAdaptiveAPI GetAdaptiveApi()
		{
			_logger.LogCall(this);

			var connection = _storedConnectionService.GetConnection<AdaptiveStoredConnection>();

			if (connection == null)
			{
				throw new Exception("A Workday Adaptive Planning server connection is required");
			}

			return connection.Connect(ApiConnectionType, _logger, _harLoggingFactory);
		}

		public async Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel? jobMetadata, SerializableMetadataModel? contactMetadata, IEvaluatorService evaluatorService) {
			_logger.LogCall(this);

			List<IDatasourceCalculationService> calculationServices = new List<IDatasourceCalculationService>();

			if (_storedConnectionService.HasConnections<AdaptiveStoredConnection>())
			{
				// Without job metadata or adaptive job options, default relative-start-date
				// options are used.
				RelativeStartDateOptions relativeStartDateOptions = jobMetadata?.GetMetadata<JobAdaptiveOptionsMetadata>() ?? new RelativeStartDateOptions();
				if (jobMetadata != null) {
					var metadata = jobMetadata?.GetMetadata<SharedPluginMetadata>();
					var isQATestRun = metadata.GetProperty("IsQATestRun", false);
					var DateTimeTestRunOverride = metadata.GetProperty("OverrideDateTime", (DateTime?)null);
					// The current time is overridden only when the run is flagged as a QA test and
					// an override time is present.
					if (isQATestRun && DateTimeTestRunOverride.HasValue)
					{
						relativeStartDateOptions.OverrideDateTimeNow = DateTimeTestRunOverride.Value;
					}
				}
					
 
				// No contact metadata means null rules, so the calculation services get the
				// unsecured metadata.
				var accessRules = contactMetadata?.GetMetadata<ContactAdaptiveMetadata>().AccessRules;
				var adaptiveMetadata = await GetAdaptiveMetadata(accessRules);
				var adaptiveApi = GetAdaptiveApi();

				// Both services share the same metadata and API client; the plain calculation
				// service is added before the formulas service.
				var calculationService = new AdaptiveCalculationService(evaluatorService, adaptiveMetadata, adaptiveApi, relativeStartDateOptions, _settingsService);
				var calculationFormulasService = new AdaptiveCalculationFormulasService(evaluatorService, adaptiveMetadata, adaptiveApi);

				calculationServices.Add(calculationService);
				calculationServices.Add(calculationFormulasService);
			}
			return calculationServices;
		}

		public IDistributor CreateDistributor(IDistributorSettings distributorSettings, ILogger logger)
		{
			return null;
		}

		public async Task<IParameterValueModel?> ResolveApiParameter(ApiParameter apiParameter)
		{
			if(apiParameter.Type == ApiParameterTypeEnum.AIValue)
			{
				// The API display type is mapped through its display name onto DisplayTypeEnum; a
				// name that does not parse gives null.
				var isDisplayTypeEnumParsed = Enum.TryParse<DisplayTypeEnum>(EnumUtils.GetDisplayName(apiParameter.DisplayType), out DisplayTypeEnum displayType);
				if (!isDisplayTypeEnumParsed)
				{
					return null;
				}
				// An empty rule list counts as no access rules, so the unsecured metadata is used.
				var adaptiveMetadata = await GetAdaptiveMetadata(new List<SaveAdaptiveAccessRule>());
				if (apiParameter.BurstType == ApiAdaptiveBurstTypeEnum.List)
				{
					BurstTypeEnum burstType = BurstTypeEnum.Manual;
					var manualEntries = apiParameter.Value.Split(apiParameter.Delimiter);
					// Exactly two entries are required; with delimiter "," the value "A,B" passes,
					// while "A" or "A,B,C" gives null.
					if (manualEntries.Length != 2)
					{
						return null;
					}
					var aiDimension = adaptiveMetadata.GetDimension(apiParameter.Dimension);
					// Each entry is looked up by element name in the parameter's dimension and its
					// Id converted to an int for the manual selection.
					List<int> manualSelection = manualEntries.Select(x => aiDimension.GetElementByName(x)).Select(x => Convert.ToInt32(x.Id )).ToList();

					return new AIValueModel(apiParameter.Dimension, burstType, displayType, null, 0, manualSelection, null);
				} else if(apiParameter.BurstType == ApiAdaptiveBurstTypeEnum.Attribute) {
					var attributeEntries = apiParameter.Value.Split(":");
					// The value is split on ":" and needs at least three parts; only the first
					// two, the attribute dimension name and element name, are used, so
					// "Region:West" gives null.
					if (attributeEntries.Length <= 2)
					{
						return null;
					}
					BurstTypeEnum burstType = BurstTypeEnum.Attribute;
					var attrDimension = adaptiveMetadata.GetDimension(attributeEntries[0]);
					var attributeElement = attrDimension.GetElementByName(attributeEntries[1]);
					// Attribute bursts carry the attribute dimension's internal id and element id
					// with an empty manual selection.
					return new AIValueModel(apiParameter.Dimension, burstType, displayType, attrDimension.InternalId, attributeElement.Id, new List<int>(), null);
				}
			}
			// Any parameter type other than AIValue, or a burst type other than List or Attribute,
			// resolves to null.
			return null;
		}

		public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger)
		{
			return null;
		}

		public IExportProvider? CreateExportProvider(string exportProviderId, ILogger logger)
		{
			return null;
		}

		public void Dispose()
		{
			_logger.LogDisposal(this);
		}
	}
}
