/*
 * Declares the asynchronous contract for the remote API: report reads, data uploads, model data
 * export, per-kind metadata exports, and a raw Execute that returns an XmlDocument. Convenience
 * methods that take string headers and rows sit beside Import and Export methods that take typed
 * request objects. Every call accepts a CancellationToken so a long request can be abandoned.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Threading;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Instances.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Locales.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Roles.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API;

public interface IAdaptiveAPI
{
    int TimeOutInSeconds { get; }
    bool AllowMultiThreadedSheetProcessing { get; }

    /// <summary>
    /// GetAIReport and CustomReportValues take the same AIReport input and return the same response
    /// type.
    /// </summary>
    Task<CustomReportValues.Response.AICustomReportValuesResponse> GetAIReport(AIReport report,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns report results as a list of AIVector instead of the raw response object.
    /// </summary>
    Task<List<AIVector>> GetReportData(AIReport report, CancellationToken cancellationToken);

    /// <summary>
    /// Cube upload addressed by version and sheet name, with isPlan passed along; header and rows
    /// carry values as strings, one inner list per row.
    /// </summary>
    Task<ImportCubeData.Response.AIImportCubeDataResponse> UploadCubeData(string version, string sheetName,
        bool isPlan, List<string> header, List<List<string>> rows, CancellationToken cancellationToken);
    
    /// <summary>
    /// Unlike UploadCubeData, the standard-data upload takes no sheet name and no plan flag.
    /// </summary>
    Task<ImportStandardData.Response.AIImportStandardDataResponse> UploadStandardData(string version,
        List<string> header, List<List<string>> rows, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a plain Task, so no response object reaches the caller; importKey travels with the
    /// version and sheet name.
    /// </summary>
    Task UploadModelDataUpdate(string version, string sheetName, string importKey, List<string> header,
        List<List<string>> rows, CancellationToken cancellationToken);

    /// <summary>
    /// Returns model data as a DataTable for a version, sheet, period range and level list, with
    /// includeDescendent and isGlobal as further selection switches.
    /// </summary>
    Task<DataTable> ExportModelData(string version,
        string adaptiveSheetName, string startPeriod, string endPeriod, List<string> levels,
        bool includeDescendent, bool isGlobal, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a single AdaptiveMetadata object, whereas the Export methods below return one
    /// response per metadata kind.
    /// </summary>
    Task<AdaptiveMetadata> GetAdaptiveMetadata(CancellationToken cancellationToken);
    
    Task<CustomReportValues.Response.AICustomReportValuesResponse> CustomReportValues(
        AIReport report, CancellationToken cancellationToken);

    Task<AIDimensionResponse> ExportDimensions(CancellationToken cancellationToken);
    
    Task<AIAccountResponse> ExportAccounts(CancellationToken cancellationToken);
    
    Task<Attributes.Response.AIAttributesResponse> ExportAttributes(CancellationToken cancellationToken);
    
    Task<AICurrencyResponse> ExportCurrencies(CancellationToken cancellationToken);
    
    Task<AIInstanceResponse> ExportInstances(CancellationToken cancellationToken);
    
    Task<AILevelResponse> ExportLevels(CancellationToken cancellationToken);
    
    Task<AILocaleResponse> ExportLocales(CancellationToken cancellationToken);
    
    Task<AIRoleResponse> ExportRoles(CancellationToken cancellationToken);

    Task<AITimeResponse> ExportTime(CancellationToken cancellationToken);

    Task<AIUserResponse> ExportUsers(CancellationToken cancellationToken);
    
    /// <summary>
    /// Periods grouped under string keys, each key mapping to a list of AIPeriod.
    /// </summary>
    Task<Dictionary<string, List<AIPeriod>>> GetPeriods(CancellationToken cancellationToken);
    
    /// <summary>
    /// Lowest-level call that takes any AICall and returns the XML reply; checkForError is true
    /// unless the caller passes false.
    /// </summary>
    Task<XmlDocument> Execute(Shared.Request.AICall requestObject,
        CancellationToken cancellationToken, bool checkForError = true);

    Task<AIVersionResponse> ExportVersion(CancellationToken cancellationToken);

    /// <summary>
    /// The typed import methods return the same response types as UploadCubeData and
    /// UploadStandardData.
    /// </summary>
    Task<ImportCubeData.Response.AIImportCubeDataResponse> ImportCubeData(ImportCubeData.Request.AIImportCubeDataRequest request, CancellationToken cancellationToken);

    Task<ImportStandardData.Response.AIImportStandardDataResponse> ImportStandardData(
        ImportStandardData.Request.AIImportStandardDataRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Configurable model import and export take only request objects; no header-and-rows overload
    /// exists for them here.
    /// </summary>
    Task<AIImportConfigurableModelDataResponse> ImportConfigurableModelData(
        ImportConfigurableModelData.Request.AIImportConfigurableModelDataRequest request,
        CancellationToken cancellationToken);

    Task<AIExportConfigurableModelDataResponse> ExportConfigurableModelData(
        ExportConfigurableModelData.Request.AIExportConfigurableModelDataRequest request,
        CancellationToken cancellationToken);
}
