/*
 * Computes a variable's value by sending the text of one configured worksheet range, with a query
 * in front, to a hosted text-generation model. ProcessForDistribution picks the matching report
 * and worksheet, reads the range and calls Generate synchronously. Generate first trades the API
 * key for a bearer token and then posts the prompt with the model settings. The generated text is
 * kept in a field that GetValue returns, so GetValue has a value only after distribution
 * processing has run for a matching sheet with a non-empty range.
 */
using System.Net.Http;
using System.Text;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.Utils.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations;

/// <summary>
/// Asks a watsonx.ai text generation endpoint a question about a worksheet range: the range's text
/// follows the query as the prompt, and the generated text becomes the variable's value. The API
/// key is exchanged for a bearer token at the IBM Cloud token endpoint.
/// </summary>
public class VariableCodeExcelWatsonQuery : BaseVariableCode
{
    private const string TokenEndpoint = "https://iam.cloud.ibm.com/identity/token";
    /// <summary>
    /// One client is shared by every instance, and both the token request and the generation
    /// request go through it.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Only ProcessForDistribution sets this. It stays null, or keeps an earlier value on the same
    /// instance, when the sheet does not match or the range is empty.
    /// </summary>
    private string _variableValue;

    public override string SerializedName => "VariableCodeExcelWatsonQuery";

    public string ReportId { get; set; }
    public string SheetId { get; set; }
    public string Range { get; set; }
    public string Query { get; set; }
    public string ApiKey { get; set; }
    public string ApiEndpoint { get; set; }
    public string ModelName { get; set; }
    public string DecodingMethod { get; set; }
    public string MaxNewTokens { get; set; }
    public string ProjectId { get; set; }

    public override string GetDisplayName()
    {
        return "Watson Query";
    }

    public override string GetComponentViewType()
    {
        return "VariableExcelWatsonQueryView";
    }

    public override string GetDescription()
    {
        return GetIsConfigured() ? $"Watson Query on {Range}" : "Select Value";
    }

    /// <summary>
    /// ApiKey, ModelName, ProjectId and the generation settings are not required here. Generate
    /// sends an empty key when ApiKey is null and falls back to defaults for the settings.
    /// </summary>
    public override bool GetIsConfigured()
    {
        return !string.IsNullOrEmpty(ReportId) && !string.IsNullOrEmpty(SheetId) && !string.IsNullOrEmpty(Range)
               && !string.IsNullOrEmpty(Query) && !string.IsNullOrEmpty(ApiEndpoint);
    }

    public override void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory)
    {
        // The stored ids are translated through the job's maps, and a null map or a missing key
        // gives null. A null or empty report id skips the report check, so any report passes.
        var reportId = runtimeJob.ReportIdMap?.GetValueOrDefault(ReportId);
        var sheetId = runtimeJob.SheetIdMap?.GetValueOrDefault(SheetId);
        if (!string.IsNullOrEmpty(reportId) && runtimeReport.Name != reportId)
            return;
        // Sheet matching is an exact string comparison against the worksheet's source name.
        if (runtimeWorksheet.SourceSheetName != sheetId)
            return;

        var rangeText = VariableCodeExcelValue.GetCommentaryFromRange(runtimeWorksheet.State.WorksheetRef, Range, false, false);
        if (string.IsNullOrEmpty(rangeText))
            return;

        // This blocks on the async call, so HTTP or parse failures surface here as exceptions. The
        // prompt is the query, a newline, then the range text.
        _variableValue = Generate(Query + Environment.NewLine + rangeText).GetAwaiter().GetResult();
    }

    private async Task<string> Generate(string prompt)
    {
        // A new token is requested on every call, and nothing is cached between generations.
        var tokenResponse = await HttpClient.PostAsync(TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ibm:params:oauth:grant-type:apikey",
            ["apikey"] = ApiKey ?? string.Empty
        }));
        tokenResponse.EnsureSuccessStatusCode();
        // A reply without access_token yields a null token, which is still passed to the
        // Authorization header below.
        var token = JObject.Parse(await tokenResponse.Content.ReadAsStringAsync())["access_token"]?.ToString();

        // When DecodingMethod is empty, greedy decoding is used. When MaxNewTokens is not an
        // integer, 500 is used, so "abc" or null gives 500 while "200" gives 200.
        var body = JsonConvert.SerializeObject(new
        {
            model_id = ModelName,
            input = prompt,
            project_id = ProjectId,
            parameters = new
            {
                decoding_method = string.IsNullOrEmpty(DecodingMethod) ? "greedy" : DecodingMethod,
                max_new_tokens = int.TryParse(MaxNewTokens, out var maxNewTokens) ? maxNewTokens : 500
            }
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiEndpoint) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = await HttpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // Returns generated_text of the first entry in results. A missing or empty results array,
        // or a missing field, returns null.
        return JObject.Parse(await response.Content.ReadAsStringAsync())["results"]?.FirstOrDefault()?["generated_text"]?.ToString();
    }

    public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
    {
        throw new NotImplementedException();
    }

    public override string GetValue()
    {
        return _variableValue;
    }
}
