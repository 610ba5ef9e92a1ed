/*
 * Reads and writes the local API settings of the current workspace as a single item at
 * Segments/{workspaceId}/LocalAPI/settings.json in repository storage. GetSettings goes through
 * GetItemOrCreate on that path, and SetSettings writes the same item while an audit object context
 * for the LocalAPI platform setting is open. Neither method raises a change event, so other parts
 * of the program learn of new settings only by reading them again.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories
{
    public class LocalAPIRepositoryService : ILocalAPIRepositoryService
    { 
        #region "Private Fields"

        private readonly IWorkspaceLocator _workspaceLocator;
        private readonly IRepositoryStorageService _repositoryStorageService;
        private readonly IAuditService _auditService;

        private readonly ILogger _logger;

        #endregion
        #region "Constructors"

        /// <summary>
        /// Creates an instance of the LocalAPIRepositoryService
        /// </summary>
        public LocalAPIRepositoryService(IWorkspaceLocator workspaceLocator, IRepositoryStorageService repositoryStorageService, IAuditService auditService, ILogger<ILocalAPIRepositoryService> logger = null)
        {
            this._workspaceLocator = workspaceLocator;
            this._repositoryStorageService = repositoryStorageService;
            this._auditService = auditService;

            _logger = LogUtils.GetLoggerOrDefault<ILocalAPIRepositoryService>(logger);
            _logger.LogConstruction(this);
        }

        #endregion
        #region "Public Methods"

        /// <summary>
        /// Retrieves the settings of the local API
        /// </summary>
        public LocalAPISettings GetSettings()
        {
            _logger.LogCall(this);
            // Reads the same path that SetSettings writes, so the two must change together if the
            // storage layout moves.
            return this._repositoryStorageService.GetItemOrCreate<LocalAPISettings>($"Segments/{this._workspaceLocator.GetWorkspaceId()}/LocalAPI/settings.json");
        }

        /// <summary>
        /// Updates the settings of the local API
        /// </summary>
        public void SetSettings(LocalAPISettings settings)
        {
            _logger.LogCall(this);

            // The using declaration keeps the audit context open until the method returns, so it
            // covers the SetItem call below.
            using var o = this._auditService.SetObjectContext(ObjectCategoryEnum.PlatformSetting, "LocalAPI");

            this._repositoryStorageService.SetItem($"Segments/{this._workspaceLocator.GetWorkspaceId()}/LocalAPI/settings.json", settings);
        }

        #endregion

    }
}
