/*
 * Reads and writes source report provider connection settings kept in repository storage under
 * Segments/{workspace}/SourceReportProviders/{instanceId}/connection.json, one folder per provider
 * instance. Every lookup goes through the parameterless GetSourceReportProviderSettings, which
 * loads all instance folders once and caches the list sorted by RootDisplayName. Set and Remove
 * clear that cache before writing, so the next read reloads from storage. Their writes run inside
 * an audit object context. Each connection.json holds a list, and only its first entry is used.
 */
using Azure;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Logging.Utils;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
    public class SourceReportRepositoryService : ISourceReportRepositoryService
    {
        private readonly IWorkspaceLocator _workspaceLocator;

        	private readonly IRepositoryStorageService _repositoryStorageService;
	
		private readonly IAuditService _auditService;
		
		private readonly ILogger _logger;
		/// <summary>
		/// Null until the first read and after each Set or Remove; callers receive this same list
		/// instance.
		/// </summary>
		private List<ISourceReportProviderSettings> _providerSettingsCache;

		public SourceReportRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, IAuditService auditService, ILogger<ISourceReportRepositoryService> logger = null)
		{
			_workspaceLocator = workspaceLocator;
			_repositoryStorageService = repositoryStorageService;
			_auditService = auditService;
			_logger = LogUtils.GetLoggerOrDefault(logger);

			ContextualLoggerUtils.LogConstruction(_logger, this);
		}

		public bool HasSourceReportProviderSettings(string id)
		{
			ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> { { "id", id } });

			// Only enabled settings count, so a disabled instance returns false here, though the
			// other lookups still find it.
			return GetSourceReportProviderSettings().Where((x => x.Enabled == true)).Any(x => x.ProviderInstanceID == id);
		}

		public List<ISourceReportProviderSettings> GetSourceReportProviderSettings()
		{
			ContextualLoggerUtils.LogCall(_logger, this);

			if (_providerSettingsCache == null)
			{
				List<ISourceReportProviderSettings> providerSettins = new List<ISourceReportProviderSettings>();
				// Each entry returned by GetFolders is used as the id segment of the
				// connection.json path in GetProviderSettings.
				var instances = _repositoryStorageService.GetFolders("Segments/" + _workspaceLocator.GetWorkspaceId() + "/SourceReportProviders");
				foreach (var instanceFolder in instances)
				{
					var settings = GetProviderSettings(instanceFolder);
					// Folders with no connection.json, or with an empty list in it, yield null and
					// are skipped.
					if (settings != null)
					{
						providerSettins.Add(settings);
					}
				}

				// The sort fixes the order in which the FirstOrDefault lookups below find a match.
				_providerSettingsCache = providerSettins.OrderBy(x => x.RootDisplayName).ToList();
			}
			return _providerSettingsCache;
		}

		public ISourceReportProviderSettings GetSourceReportProviderSettings(string instanceId)
		{
			// Returns null when the id is unknown; disabled settings are included.
			return GetSourceReportProviderSettings().FirstOrDefault(x => x.ProviderInstanceID == instanceId);
		}

		public T GetSourceReportProviderSettings<T>(string instanceId) where T : class, ISourceReportProviderSettings
		{
			// Returns null both for an unknown id and for a setting that is not of type T.
			return GetSourceReportProviderSettings(instanceId) as T;
		}

		/// <summary>
		/// Prefers the exact instance id among settings of the descriptor's provider type, then
		/// falls back to the first of that type with the same root display name, else null.
		/// Example: a descriptor with instance B named Sales resolves to local instance A of the
		/// same type if A is also named Sales.
		/// </summary>
		public ISourceReportProviderSettings GetSourceReportProviderSettings(SourceFileDescriptor fileDescriptor)
		{
			ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> { { "fileDescriptor", fileDescriptor.Filename } });

			// Find all connections of this type
			var connections = GetSourceReportProviderSettings()
				.Where(x => x.ProviderType == fileDescriptor.ProviderType)
				.ToList();

			// Most likely our connection
			var connection = connections.FirstOrDefault(x => x.ProviderInstanceID == fileDescriptor.ProviderInstanceId);

			// Or may be someone else's but still works
			return connection ?? connections.FirstOrDefault(x => x.RootDisplayName == fileDescriptor.ProviderRootDisplayName);
		}

		private ISourceReportProviderSettings GetProviderSettings(string id)
		{
			ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> { { "id", id } });

			// The file holds a list, but only its first entry is returned, and an empty list also
			// gives null.
			var instances = _repositoryStorageService.GetItem<List<ISourceReportProviderSettings>>("Segments/" + _workspaceLocator.GetWorkspaceId() + "/SourceReportProviders/" + id + "/connection.json");
			if (instances == null)
			{
				return null;
			}
			return instances.FirstOrDefault();
		}

		public void SetSourceReportProviderSettings(ISourceReportProviderSettings providerSetting)
		{
			ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> { { "id", providerSetting.ProviderInstanceID } });

			// Validation runs before the cache is cleared, so a rejected call leaves both cache
			// and storage untouched.
			if (string.IsNullOrEmpty(providerSetting.RootDisplayName))
			{
				throw new Exception("A provider name is required.");
			}
			// Names must be unique across instances, compared case-sensitively; the instance's own
			// entry is excluded, so resaving it under an unchanged name passes.
			if (GetSourceReportProviderSettings().Where(x => x.ProviderInstanceID != providerSetting.ProviderInstanceID).Any(x => x.RootDisplayName == providerSetting.RootDisplayName))
			{
				throw new Exception("The name '" + providerSetting.RootDisplayName + "' is already in use.");
			}
			// Cleared before the write, so the next read reloads from storage even if SetItem
			// throws.
			_providerSettingsCache = null;


			// The audit context names the object by display name here, but by instance id in
			// Remove.
			using (_auditService.SetObjectContext(ObjectCategoryEnum.SourceData,
					"ReportProvider",
					providerSetting.RootDisplayName))
			{
				// Writes a one-element list, the same shape GetProviderSettings reads back.
				_repositoryStorageService.SetItem(
					$"Segments/{_workspaceLocator.GetWorkspaceId()}/SourceReportProviders/{providerSetting.ProviderInstanceID}/connection.json",
					new List<ISourceReportProviderSettings> { providerSetting });
			}
		}

		public void RemoveSourceReportProviderSettings(string id)
		{
			ContextualLoggerUtils.LogCall(_logger, this, new Dictionary<string, string> { { "id", id } });


			_providerSettingsCache = null;

			using (_auditService.SetObjectContext(ObjectCategoryEnum.SourceData,
					"ReportProvider",
					id))
			{
				// Deletes the whole instance folder, not only connection.json.
				_repositoryStorageService.DeleteFolder(
					"Segments/" + _workspaceLocator.GetWorkspaceId() + "/SourceReportProviders/" + id);
			}
		}
	}
}
