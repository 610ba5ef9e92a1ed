/*
 * Turns saved settings into working objects for this plug-in. Distributor settings and
 * report-source settings are matched by their runtime type, and each match builds a new
 * distributor or report provider over the one Microsoft 365 service factory given at construction.
 * All other requests (calculation services, API parameters, export providers) yield empty or null
 * results. The host can therefore ask this provider for anything and use only what it actually
 * supplies.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;
using ElneNia.SoltaRo.Plugin.Office365.SourceReportProvider;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Office365.Plugin;

/// <summary>
/// Builds this plug-in's distributors and report provider from their settings; other settings
/// types give null, so the host asks the next plug-in.
/// </summary>
public class Office365ServiceProvider : IPluginServiceProvider
{
    /// <summary>
    /// Passed unchanged to every distributor and report provider created here, so they all sign in
    /// through the same factory.
    /// </summary>
    private readonly IOffice365ServiceFactory _office365ServiceFactory;
    private readonly ILogger _logger;

    /// <summary>
    /// Starts as HTTPGet, and the host may set it.
    /// </summary>
    public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.HTTPGet;

    public Office365ServiceProvider(IOffice365ServiceFactory office365ServiceFactory, ILogger logger)
    {
        _office365ServiceFactory = office365ServiceFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty list rather than null, so callers can enumerate the result without a check.
    /// </summary>
    public Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata,
        SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService)
    {
        return Task.FromResult(new List<IDatasourceCalculationService>());
    }

    /// <summary>
    /// Checks the types in order. Any settings type not listed, including null, falls to the
    /// discard arm and gives null. A new distributor is built on every call, so none is shared
    /// between jobs.
    /// </summary>
    public IDistributor CreateDistributor(IDistributorSettings distributorSettings, ILogger logger)
    {
        return distributorSettings switch
        {
            EmailDistributorSettings email => new EmailDistributor(email, _office365ServiceFactory),
            TeamsDistributorSettings teams => new TeamsDistributor(teams, _office365ServiceFactory),
            SharePointDistributorSettings sharePoint => new SharePointDistributor(sharePoint, _office365ServiceFactory),
            _ => null
        };
    }

    /// <summary>
    /// The plug-in resolves no API parameters, so the task always completes with null.
    /// </summary>
    public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter)
    {
        return Task.FromResult<IParameterValueModel>(null);
    }

    /// <summary>
    /// Unlike the distributors, the report provider gets the logger passed to this call, which it
    /// hands on to its drive client.
    /// </summary>
    public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger)
    {
        return providerSetting is SharePointReportProviderSettings sharePoint
            ? new SharePointReportProvider(sharePoint, _office365ServiceFactory, logger)
            : null;
    }

    /// <summary>
    /// No export providers exist here, so every id gives null.
    /// </summary>
    public IExportProvider CreateExportProvider(string exportProviderId, ILogger logger)
    {
        return null;
    }

    /// <summary>
    /// The provider holds nothing of its own to release, and the shared service factory is left to
    /// its owner.
    /// </summary>
    public void Dispose()
    {
    }
}
