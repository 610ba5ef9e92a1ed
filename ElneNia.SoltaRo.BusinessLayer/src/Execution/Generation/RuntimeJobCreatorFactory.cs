/*
 * Builds job creators from services that are injected once. The constructor stores six services
 * and resolves a logger, and each CreateInstance call passes those same references, with this
 * factory's logger, into a new creator.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.SourceReportProviders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Variables;
using ElneNia.SoltaRo.BusinessLayer.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation;

/// <summary>
/// Hands each caller a new RuntimeJobCreatorV5, so no creator state is shared between jobs.
/// </summary>
public class RuntimeJobCreatorFactory : IRuntimeJobCreatorFactory
{
    private readonly IJobDatabaseServiceRw _jobDatabaseServiceRw;
    private readonly IContactService _contactService;
    private readonly ISourceReportService _sourceReportService;
    private readonly IGlobalVariableRepositoryService _globalVariableService;
    private readonly ISettingsRepositoryService _settingsService;
    private readonly IPluginServiceProviderHostFactoryRw _pluginServiceProviderHostFactory;
    private readonly IVariableService _variableService;
    private readonly ILogger _logger;

    /// <summary>
    /// No argument is null-checked, so a null service is stored as given and reaches every creator
    /// built later.
    /// </summary>
    public RuntimeJobCreatorFactory(IContactService contactService, ISourceReportService sourceReportService,
        IGlobalVariableRepositoryService globalVariableService, ISettingsRepositoryService settingsService,
        IPluginServiceProviderHostFactoryRw pluginServiceProviderHostFactory, IVariableService variableService, ILogger<IRuntimeJobCreatorFactory> logger = null)
    {
        _contactService = contactService;
        _sourceReportService = sourceReportService;
        _globalVariableService = globalVariableService;
        _settingsService = settingsService;
        _pluginServiceProviderHostFactory = pluginServiceProviderHostFactory;
        _variableService = variableService;

        // The logger parameter defaults to null, so it is resolved through GetLoggerOrDefault
        // before LogConstruction uses it on the next line.
        _logger = logger.GetLoggerOrDefault<IRuntimeJobCreatorFactory>();
        _logger.LogConstruction(this);
    }

    /// <summary>
    /// The creators share the injected service objects, so any state those services hold is visible
    /// to every creator.
    /// </summary>
    public IRuntimeJobCreatorV5 CreateInstance()
    {
        _logger.LogCall(this);
        // Dependencies are passed in fixed positional order and must match the RuntimeJobCreatorV5
        // constructor exactly. _jobDatabaseServiceRw is never assigned here, so it is not passed
        // on.
        return new RuntimeJobCreatorV5(_contactService, _sourceReportService, _globalVariableService,
            _settingsService, _pluginServiceProviderHostFactory, _variableService, _logger);
    }
}
