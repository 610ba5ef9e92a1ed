// The client of the planning service's XML API behind IAdaptiveAPI. Each
// call posts one <call method="..."> document with the connection's credentials to the API address
// and reads the <response> into the DTOs of Services/API.
using System.Data;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Instances.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Instances.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Locales.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Locales.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Roles.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Roles.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using CustomReportValuesResponse = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Response.AICustomReportValuesResponse;
using ImportCubeDataRequest = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportCubeData.Request.AIImportCubeDataRequest;
using ImportCubeDataResponse = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportCubeData.Response.AIImportCubeDataResponse;
using ImportStandardDataRequest = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportStandardData.Request.AIImportStandardDataRequest;
using ImportStandardDataResponse = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportStandardData.Response.AIImportStandardDataResponse;
using ImportModelRequest = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Request.AIImportConfigurableModelDataRequest;
using ExportModelRequest = ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ExportConfigurableModelData.Request.AIExportConfigurableModelDataRequest;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API;

/// <summary>
/// Each typed call builds an AICall request, sends it through Execute and wraps the response root
/// in the matching response type. The Upload and ExportModelData helpers only assemble request
/// objects for the raw import and export calls. Connection settings are fixed at construction,
/// while the timeout is read on each call.
/// </summary>
public class AdaptiveAPI : IAdaptiveAPI
{
    private readonly string _url;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// When non-empty, Execute sends this token instead of the password.
    /// </summary>
    private readonly string _authToken;
    private readonly string _callerName;
    private readonly ILogger _logger;
    private readonly ICWHarLoggingFactory _harLoggingFactory;

    /// <summary>
    /// This is read on every Execute, so a change applies to the next call. The default is ten
    /// minutes.
    /// </summary>
    public int TimeOutInSeconds { get; set; } = 600;
    public bool AllowMultiThreadedSheetProcessing { get; set; } = true;

    /// <summary>
    /// The constructor only stores the connection settings, and no request is sent until a call is
    /// made.
    /// </summary>
    public AdaptiveAPI(string url, string username, string password, string authToken, string callerName, ILogger logger, ICWHarLoggingFactory harLoggingFactory)
    {
        _url = url;
        _username = username;
        _password = password;
        _authToken = authToken;
        _callerName = callerName;
        _logger = logger;
        _harLoggingFactory = harLoggingFactory;
    }

    /// <summary>
    /// Posts the call with the credentials filled in. A token, when given, is sent in place of the
    /// password. With checkForError a reply whose success is not true throws with its messages.
    /// </summary>
    public async Task<XmlDocument> Execute(AICall requestObject, CancellationToken cancellationToken, bool checkForError = true)
    {
        // Only values the caller left null are filled, so credentials or a caller name already set
        // on the request are sent unchanged.
        requestObject.CallerName ??= _callerName;
        requestObject.Credentials ??= string.IsNullOrEmpty(_authToken)
            ? new AICredentials { Login = _username, Password = _password }
            : new AICredentials { Login = _username, Token = _authToken };

        // The XML is written without the declaration line. Through the empty namespace mapping, it
        // also omits the xsi and xsd namespace attributes that XmlSerializer adds by default.
        var body = new StringBuilder();
        using (var writer = XmlWriter.Create(body, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            new XmlSerializer(requestObject.GetType()).Serialize(writer, requestObject, namespaces);
        }

        // The factory is shared, so setting LoggerName here changes it for every other user of the
        // same factory instance.
        if (_harLoggingFactory != null) _harLoggingFactory.LoggerName = "Adaptive";
        // A new client is created per call and disposed when Execute returns. With a factory, its
        // delegating handler sits in the pipeline to record the exchange.
        using var client = _harLoggingFactory != null ? new HttpClient(_harLoggingFactory.GetDelegatingHandler()) : new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(TimeOutInSeconds);
        _logger?.LogDebug($"Adaptive call {requestObject.Method}");
        using var response = await client.PostAsync(_url, new StringContent(body.ToString(), Encoding.UTF8, "text/xml"), cancellationToken);
        // The body is read before the status check, but a non-success status throws with only the
        // status code and reason phrase.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"Adaptive call {requestObject.Method} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        var document = new XmlDocument();
        // LoadXml throws if the reply is not well-formed XML, before any success check runs.
        document.LoadXml(text);
        // With checkForError off, the document is returned as it is, even when the reply reports a
        // failure.
        if (checkForError && !document.DocumentElement.Select("@success", false))
        {
            // Each message node is read through AIMessage. A reply with no messages gives an empty
            // list, and the exception text then ends after the colon.
            var messages = document.DocumentElement.SelectNodes("messages/message")?.OfType<XmlNode>().Select(x => new AIMessage(x).Message).ToList() ?? new List<string>();
            throw new Exception($"Adaptive call {requestObject.Method} failed: {string.Join("; ", messages)}");
        }
        return document;
    }

    /// <summary>
    /// The typed calls share this helper. It always checks for errors and hands on only the root
    /// element.
    /// </summary>
    private async Task<XmlNode> Call(AICall request, CancellationToken cancellationToken) => (await Execute(request, cancellationToken)).DocumentElement;

    public async Task<CustomReportValuesResponse> CustomReportValues(AIReport report, CancellationToken cancellationToken)
        => new CustomReportValuesResponse(await Call(new AICustomReportValuesCall(report), cancellationToken));

    /// <summary>
    /// Sends the same request as CustomReportValues under another name.
    /// </summary>
    public Task<CustomReportValuesResponse> GetAIReport(AIReport report, CancellationToken cancellationToken) => CustomReportValues(report, cancellationToken);

    /// <summary>
    /// Runs the same report call and returns only its vectors, dropping the rest of the response.
    /// </summary>
    public async Task<List<AIVector>> GetReportData(AIReport report, CancellationToken cancellationToken)
        => (await CustomReportValues(report, cancellationToken)).GetResponseVectors();

    /// <summary>
    /// The seven exports run one after another, each awaited before the next starts. A failure in
    /// any of them aborts the whole metadata load.
    /// </summary>
    public async Task<AdaptiveMetadata> GetAdaptiveMetadata(CancellationToken cancellationToken)
    {
        return new AdaptiveMetadata(
            await ExportAccounts(cancellationToken),
            await ExportCurrencies(cancellationToken),
            await ExportDimensions(cancellationToken),
            await ExportAttributes(cancellationToken),
            await ExportLevels(cancellationToken),
            await ExportTime(cancellationToken),
            await ExportVersion(cancellationToken));
    }

    /// <summary>
    /// Dimensions and levels ask for attributes and uncategorized members, while accounts ask only
    /// for attributes.
    /// </summary>
    public async Task<AIDimensionResponse> ExportDimensions(CancellationToken cancellationToken)
        => new AIDimensionResponse(await Call(new AIDimensionRequest { Include = new CustomDimensions.Request.AIInclude { IncludeAttributes = true, IncludeUncategorized = true } }, cancellationToken));

    public async Task<AIAccountResponse> ExportAccounts(CancellationToken cancellationToken)
        => new AIAccountResponse(await Call(new AIAccountRequest { Include = new Accounts.Request.AIInclude { IncludeAttributes = true } }, cancellationToken));

    public async Task<AIAttributesResponse> ExportAttributes(CancellationToken cancellationToken)
        => new AIAttributesResponse(await Call(new Attributes.Request.AIAttributesRequest(), cancellationToken));

    public async Task<AICurrencyResponse> ExportCurrencies(CancellationToken cancellationToken)
        => new AICurrencyResponse(await Call(new AICurrencyRequest(), cancellationToken));

    /// <summary>
    /// Instances, locales, roles and users are exported by their own calls and are not part of
    /// GetAdaptiveMetadata.
    /// </summary>
    public async Task<AIInstanceResponse> ExportInstances(CancellationToken cancellationToken)
        => new AIInstanceResponse(await Call(new AIInstanceRequest(), cancellationToken));

    public async Task<AILevelResponse> ExportLevels(CancellationToken cancellationToken)
        => new AILevelResponse(await Call(new AILevelRequest { Include = new Levels.Request.AIInclude { IncludeAttributes = true, IncludeUncategorized = true } }, cancellationToken));

    public async Task<AILocaleResponse> ExportLocales(CancellationToken cancellationToken)
        => new AILocaleResponse(await Call(new AILocaleRequest(), cancellationToken));

    public async Task<AIRoleResponse> ExportRoles(CancellationToken cancellationToken)
        => new AIRoleResponse(await Call(new AIRoleRequest(), cancellationToken));

    public async Task<AITimeResponse> ExportTime(CancellationToken cancellationToken)
        => new AITimeResponse(await Call(new AITimeRequest(), cancellationToken));

    public async Task<AIUserResponse> ExportUsers(CancellationToken cancellationToken)
        => new AIUserResponse(await Call(new AIUserRequest(), cancellationToken));

    public async Task<AIVersionResponse> ExportVersion(CancellationToken cancellationToken)
        => new AIVersionResponse(await Call(new AIVersionRequest(), cancellationToken));

    /// <summary>
    /// All periods of the calendar, grouped by the id of their stratum.
    /// </summary>
    public async Task<Dictionary<string, List<AIPeriod>>> GetPeriods(CancellationToken cancellationToken)
    {
        var time = await ExportTime(cancellationToken);
        // Flatten with x.Periods brings the nested period lists into one sequence, which is
        // grouped by StratumId as a string. A reply without periods gives an empty dictionary.
        return (time.Output?.Periods ?? new List<AIPeriod>()).Flatten(x => x.Periods)
            .GroupBy(x => x.StratumId.ToString()).ToDictionary(x => x.Key, x => x.ToList());
    }

    /// <summary>
    /// The raw import and export calls take a request prepared by the caller or by the helpers
    /// below, and they throw through Call when the reply reports failure.
    /// </summary>
    public async Task<ImportCubeDataResponse> ImportCubeData(ImportCubeDataRequest request, CancellationToken cancellationToken)
        => new ImportCubeDataResponse(await Call(request, cancellationToken));

    public async Task<ImportStandardDataResponse> ImportStandardData(ImportStandardDataRequest request, CancellationToken cancellationToken)
        => new ImportStandardDataResponse(await Call(request, cancellationToken));

    public async Task<AIImportConfigurableModelDataResponse> ImportConfigurableModelData(ImportModelRequest request, CancellationToken cancellationToken)
        => new AIImportConfigurableModelDataResponse(await Call(request, cancellationToken));

    public async Task<AIExportConfigurableModelDataResponse> ExportConfigurableModelData(ExportModelRequest request, CancellationToken cancellationToken)
        => new AIExportConfigurableModelDataResponse(await Call(request, cancellationToken));

    /// <summary>
    /// isPlan chooses PLAN or ACTUALS, and parallel import is always turned off for cube uploads.
    /// </summary>
    public Task<ImportCubeDataResponse> UploadCubeData(string version, string sheetName, bool isPlan, List<string> header, List<List<string>> rows, CancellationToken cancellationToken)
    {
        return ImportCubeData(new ImportCubeDataRequest
        {
            ImportDataOptions = new ImportCubeData.Request.AIImportDataOptions { PlanOrActuals = isPlan ? "PLAN" : "ACTUALS", AllowParallel = false },
            Version = new ImportCubeData.Request.AIVersion { Name = version },
            Sheet = new ImportCubeData.Request.AISheet { Name = sheetName },
            RowData = new ImportCubeData.Request.AIRowData(header, rows),
        }, cancellationToken);
    }

    /// <summary>
    /// Works like UploadCubeData but has no sheet and no plan or actuals choice, and parallel
    /// import is likewise off.
    /// </summary>
    public Task<ImportStandardDataResponse> UploadStandardData(string version, List<string> header, List<List<string>> rows, CancellationToken cancellationToken)
    {
        return ImportStandardData(new ImportStandardDataRequest
        {
            ImportDataOptions = new ImportStandardData.Request.AIImportDataOptions { AllowParallel = false },
            Version = new ImportStandardData.Request.AIVersion { Name = version },
            RowData = new ImportStandardData.Request.AIRowData(header, rows),
        }, cancellationToken);
    }

    /// <summary>
    /// Updates rows of a modeled sheet, matching them by the import key column.
    /// </summary>
    public Task UploadModelDataUpdate(string version, string sheetName, string importKey, List<string> header, List<List<string>> rows, CancellationToken cancellationToken)
    {
        // Errors in the reply still throw through Call, even though the response object is not
        // handed back to the caller.
        return ImportConfigurableModelData(new ImportModelRequest
        {
            ImportDataOptions = new ImportConfigurableModelData.Request.AIImportDataOptions { ImportKey = importKey },
            Version = new ImportConfigurableModelData.Request.AIVersion { Name = version },
            Sheet = new ImportConfigurableModelData.Request.AISheet { Name = sheetName },
            RowData = new ImportConfigurableModelData.Request.AIRowData(header, rows),
        }, cancellationToken);
    }

    /// <summary>
    /// Reads every page of a modeled sheet's export into one table.
    /// </summary>
    public async Task<DataTable> ExportModelData(string version, string adaptiveSheetName, string startPeriod, string endPeriod, List<string> levels,
        bool includeDescendent, bool isGlobal, CancellationToken cancellationToken)
    {
        // TimeSpan is omitted only when both ends are empty, and with one end given the other is
        // sent as it is. A null level list sends no levels, and includeDescendent applies to every
        // level.
        var request = new ExportModelRequest
        {
            Version = new ExportConfigurableModelData.Request.AIVersion { Name = version },
            Job = new ExportConfigurableModelData.Request.AIJob(),
            ModeledSheet = new ExportConfigurableModelData.Request.AIModeledSheet { Name = adaptiveSheetName, IsGlobal = isGlobal, IncludeAllColumns = true },
            Filters = new ExportConfigurableModelData.Request.AIFilters
            {
                TimeSpan = string.IsNullOrEmpty(startPeriod) && string.IsNullOrEmpty(endPeriod) ? null : new ExportConfigurableModelData.Request.AITimeSpan { Start = startPeriod, End = endPeriod },
                Levels = (levels ?? new List<string>()).Select(x => new ExportConfigurableModelData.Request.AILevel { Name = x, IncludeDescendants = includeDescendent }).ToList(),
            },
        };
        // The same request object is reused for every page, with its Job updated from the last
        // reply.
        DataTable result = null;
        while (true)
        {
            var data = (await ExportConfigurableModelData(request, cancellationToken)).Data;
            // A reply without data ends paging. If that happens on the first reply, an empty table
            // is returned.
            if (data == null) return result ?? new DataTable();
            var page = data.GetDataTable();
            // Merge appends the page's rows to the first page's table and adds any columns that
            // the first table lacks.
            if (result == null) result = page; else result.Merge(page);
            // Paging stops when the reply's page number is negative or not below the page count.
            // Example: PageNumber 2 of NumberOfPages 3 asks next for page 3, and a reply with
            // PageNumber 3 returns the table.
            if (data.PageNumber < 0 || data.PageNumber >= data.NumberOfPages) return result;
            // Later pages are requested under the job number returned by the previous reply.
            request.Job.JobNumber = data.JobNumber;
            request.Job.PageNumber = data.PageNumber + 1;
        }
    }
}
