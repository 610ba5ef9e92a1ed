/*
 * Plugin entry point that hands out this plugin's built-in services on request. Each Create method
 * matches a settings object or an ID against the types it knows and returns a new instance, or
 * null when nothing matches. The workspace locator, repository storage and audit service given to
 * the constructor are stored only to pass into the built-in report provider. Calculation services
 * are built on each call around the caller's evaluator, and API parameters are resolved only for
 * list values.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Native.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.Utils.Static.Logging;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Native.Distribution.TestMode;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using ElneNia.SoltaRo.Plugin.Native.Export;

namespace ElneNia.SoltaRo.Plugin.Native.Plugin;

public class NativeServiceProvider : IPluginServiceProvider
{
    public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.HTTPGet;

    private readonly ILogger _logger;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IAuditService _auditService;
    private readonly IWorkspaceLocator _workspaceLocator;

    public NativeServiceProvider(
        IWorkspaceLocator workspaceLocator,
        IRepositoryStorageService repositoryStorageService,
        IAuditService auditService,
        ILogger logger)
    {
        _workspaceLocator = workspaceLocator;
        _logger = logger;
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
        _logger.LogConstruction(this);
    }

    public Task<List<IDatasourceCalculationService>?> GetCalculationServices(SerializableMetadataModel jobMetadata,
        SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService)
    {
        _logger.LogCall(this);

        // A fresh list is built on each call, and all three services share the evaluator passed
        // in.
        var retval = new List<IDatasourceCalculationService>()
        {
            new RWExternalCalculationService(evaluatorService),

            new RWFormulaCalculationService(evaluatorService),
            new RWResizeCalculationService(evaluatorService)
        };

        return Task.FromResult<List<IDatasourceCalculationService>?>(retval);
    }

    public IDistributor? CreateDistributor(IDistributorSettings distributorSettings,
        ILogger logger)
    {
        // Type patterns choose the distributor from the runtime type of the settings. Unmatched
        // settings, including null, fall through to the null return.
        switch (distributorSettings)
        {
            case FileShareDistributorSettings fileShareSettings:
                return new FileShareDistributor(fileShareSettings);
            case SlackDistributorSettings slackSettings:
                return new SlackDistributor(slackSettings);
            case TestDistributorSettings testSettings:
                return new TestDistributor(testSettings);
        }

        return null;
    }

    /// <summary>
    /// Only list-typed API parameters are resolved here; every other type yields a task holding
    /// null.
    /// </summary>
    public Task<IParameterValueModel?> ResolveApiParameter(ApiParameter apiParameter)
    {
        if (apiParameter.Type == ApiParameterTypeEnum.ListValueModel)
        {
            // Example: a Value of "a,b,,c" with a comma delimiter gives the list a, b, an empty
            // string and c, because empty entries are kept.
            var split = apiParameter.Value.Split(apiParameter.Delimiter);
            if (split.Length == 0)
            {
                return null!;
            }

            return Task.FromResult<IParameterValueModel?>(new ListValueModel(split.ToList()));
        }

        return Task.FromResult<IParameterValueModel?>(null);
    }

    public IReportProvider? CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger)
    {
        switch (providerSetting)
        {
            case BuiltInReportProviderSettings prov:
                return new BuiltInReportProvider(prov, _workspaceLocator, _repositoryStorageService, _auditService);
            case NetworkReportProviderSettings netProv:
                // The %RepoPath% placeholder is replaced only when the constant holds a non-empty
                // path. For example, a root of %RepoPath%\Reports becomes that path followed by
                // \Reports.
                if (netProv.NetworkRootPath.Contains("%RepoPath%") &&
                    !string.IsNullOrEmpty(Constants.RepoPathForQAUseOnly))
                {
                    // Writes back into the caller's settings object, so the substituted path stays
                    // on it after this call.
                    netProv.NetworkRootPath = netProv.NetworkRootPath.Replace("%RepoPath%",
                        Constants.RepoPathForQAUseOnly);
                }
                return new NetworkReportProvider(netProv);
        }

        return null;
    }

    public IExportProvider? CreateExportProvider(string exportId, ILogger logger)
    {
        // Only the "export_file" ID is recognised, and each call returns a new ExportFileService.
        if (exportId == ExportFileService.ExportId)
        {
            return new ExportFileService();
        }
        return null;
    }

    public void Dispose()
    {
        // Only logs. The services passed to the constructor are not disposed here.
        _logger.LogDisposal(this);
    }
}
