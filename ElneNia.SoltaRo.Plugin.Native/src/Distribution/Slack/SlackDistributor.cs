/*
 * Sends a step's output to Slack over its web API through an HttpClient built per call from the
 * shared settings' API address and bearer token. SetJobStepInfo loads channel and message,
 * ExecuteTokenizer expands them in place, and Distribute then either posts the message alone or
 * runs the three-call upload for each file in turn. Every web API call goes through Post, which
 * turns an HTTP failure or an "ok": false reply into an exception, so Test, and through it
 * ConnectionError, pass only if auth.test accepts the token.
 */
using System.Net.Http.Headers;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.Utils.Static;
using ElneNia.Utils.Service;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;

/// <summary>
/// Posts the job's output files to a Slack channel (its ID) through Slack's web API upload flow
/// (files.getUploadURLExternal, the bytes to the upload URL, files.completeUploadExternal), with
/// the step's message as the comment; without files only the message is posted.
/// </summary>
public class SlackDistributor : IDistributor
{
    /// <summary>
    /// Shared settings; Test and Distribute validate them first through CheckThrowValid.
    /// </summary>
    private readonly SlackDistributorSettings _settings;
    public static string DistributorID => "slack";
    public static string DistributorName => "Slack";

    public string ID => DistributorID;
    public string Name => DistributorName;
    public string SlackChannel { get; set; } = string.Empty;
    public string SlackMessage { get; set; } = string.Empty;

    public SlackDistributor(SlackDistributorSettings settings)
    {
        _settings = settings;
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        SlackChannel = distributorMetadata.GetProperty("SlackChannel", "");
        SlackMessage = distributorMetadata.GetProperty("SlackMessage", "");
    }

    public async Task Test()
    {
        _settings.CheckThrowValid();
        using var client = CreateClient();
        // auth.test with an empty form only checks the token; Post throws when it is rejected.
        await Post(client, "auth.test", new FormUrlEncodedContent(new Dictionary<string, string>()));
    }

    public void ExecuteTokenizer(ITokenReplacer replacer)
    {
        SlackChannel = replacer.TokenizeText(SlackChannel);
        SlackMessage = replacer.TokenizeText(SlackMessage);
    }

    public DistributionDetails GetDistributionDetails()
    {
        // Uses the keys Channel and Text rather than the metadata keys SlackChannel and
        // SlackMessage, matching what LoadFromDistributionDetails reads.
        return new DistributionDetails(ID)
        {
            DistributorFields = new Dictionary<string, string>
            {
                { "Channel", SlackChannel },
                { "Text", SlackMessage }
            }
        };
    }

    /// <summary>
    /// The preview reads and overrides the channel under "Channel" and the message under "Text".
    /// </summary>
    public void LoadFromDistributionDetails(DistributionDetails details)
    {
        SlackChannel = details.DistributorFields.GetValueOrDefault("Channel", "");
        SlackMessage = details.DistributorFields.GetValueOrDefault("Text", "");
    }

    public async Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files, ILogger logger, CancellationToken cancellationToken)
    {
        _settings.CheckThrowValid();
        if (string.IsNullOrEmpty(SlackChannel))
        {
            throw new Exception("Missing Slack channel for step");
        }

        using var client = CreateClient();
        // With no files the message goes out once through chat.postMessage and no upload runs.
        if (files.Count == 0)
        {
            await Post(client, "chat.postMessage", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "channel", SlackChannel },
                { "text", SlackMessage }
            }));
            return;
        }

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Takes the file as a byte array because its length has to be sent before an upload
            // URL is issued.
            var bytes = file.SourceStream.ToBytes();
            // Step one reserves an upload; the reply carries upload_url and file_id, which the
            // next two calls use.
            var upload = await Post(client, "files.getUploadURLExternal", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "filename", file.OutputFileName },
                { "length", bytes.Length.ToString() }
            }));
            // Step two posts the raw bytes to the returned URL, and an absolute URL overrides the
            // client's base address; this reply is checked only by its HTTP status, not by Post's
            // ok field.
            using (var response = await client.PostAsync(upload.Value<string>("upload_url"), new ByteArrayContent(bytes), cancellationToken))
            {
                response.EnsureSuccessStatusCode();
            }
            // Step three shares the file to the channel; files is a compact JSON array with one id
            // and title, and each file gets SlackMessage as its own comment, so three files post
            // the message three times.
            await Post(client, "files.completeUploadExternal", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "files", new JArray(new JObject { ["id"] = upload.Value<string>("file_id"), ["title"] = file.OutputFileName }).ToString(Newtonsoft.Json.Formatting.None) },
                { "channel_id", SlackChannel },
                { "initial_comment", SlackMessage ?? string.Empty }
            }));
            logger.LogDebug("Slack upload: " + file.OutputFileName);
        }
    }

    public void SendErrorsFile(string errorsFile)
    {
    }

    /// <summary>
    /// Ignores the token replacer: the check covers the token and API address, not the channel.
    /// </summary>
    public async Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger? logger = null)
    {
        try
        {
            await Test();
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Slack connection failed");
            return "Slack: Unable to connect.";
        }

        return string.Empty;
    }

    private HttpClient CreateClient()
    {
        // Trims and re-adds exactly one trailing slash so relative method names append to the
        // path; without it, a base ending in /api would resolve auth.test as a sibling of api and
        // drop that segment.
        var client = new HttpClient { BaseAddress = new Uri(_settings.ApiUrl.TrimEnd('/') + "/") };
        // Every request from this client carries the bearer header, including the byte upload to
        // upload_url.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _settings.AccessToken);
        return client;
    }

    /// <summary>
    /// Slack answers 200 with "ok": false and an error code when a call fails.
    /// </summary>
    private static async Task<JObject> Post(HttpClient client, string method, HttpContent content)
    {
        using var response = await client.PostAsync(method, content);
        response.EnsureSuccessStatusCode();
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        // A missing ok counts as failure; the thrown message names the method and Slack's error
        // code.
        if (json.Value<bool?>("ok") != true)
        {
            throw new Exception($"Slack {method} failed: {json.Value<string>("error")}");
        }
        return json;
    }

    public void Dispose()
    {
    }
}
