/*
 * Builds the Google plug-in's runtime objects from settings the host passes in. CreateDistributor
 * and CreateReportProvider type-test the settings and return a Sheets distributor or a Drive
 * report provider only for Google settings. Every other member returns an empty list, null or
 * nothing, because the plug-in offers no calculations, API parameters or exports.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.API;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Export;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets;
using ElneNia.SoltaRo.Plugin.Google.SourceReportProvider;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Google.Plugin;

/// <summary>
/// Builds the Google Drive distributor and report provider from their settings; other settings
/// types give null, so the host asks the next plug-in.
/// </summary>
public class GoogleServiceProvider : IPluginServiceProvider
{
    private readonly ILogger _logger;

    /// <summary>
    /// Only stored here; nothing in this class reads it.
    /// </summary>
    public ConnectionTypeEnum ApiConnectionType { get; set; } = ConnectionTypeEnum.HTTPGet;

    public GoogleServiceProvider(ILogger logger)
    {
        _logger = logger;
    }

    public Task<List<IDatasourceCalculationService>> GetCalculationServices(SerializableMetadataModel jobMetadata,
        SerializableMetadataModel contactMetadata, IEvaluatorService evaluatorService)
    {
        // An empty list, not null, so callers can combine it with the lists from other plug-ins.
        return Task.FromResult(new List<IDatasourceCalculationService>());
    }

    public IDistributor CreateDistributor(IDistributorSettings distributorSettings, ILogger logger)
    {
        // The settings object goes to the distributor itself; the logger argument is not passed
        // on.
        return distributorSettings is SheetsDistributorSettings sheets ? new SheetsDistributor(sheets) : null;
    }

    public Task<IParameterValueModel> ResolveApiParameter(ApiParameter apiParameter)
    {
        // Returns a completed task holding null, since this plug-in resolves no API parameters.
        return Task.FromResult<IParameterValueModel>(null);
    }

    public IReportProvider CreateReportProvider(ISourceReportProviderSettings providerSetting, ILogger logger)
    {
        // Returns null for settings of any other type, leaving other plug-ins to answer.
        return providerSetting is GoogleDriveReportProviderSettings drive ? new GoogleDriveReportProvider(drive) : null;
    }

    public IExportProvider CreateExportProvider(string exportProviderId, ILogger logger)
    {
        // Returns null for every export provider id.
        return null;
    }

    /// <summary>
    /// Holds no resources, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
