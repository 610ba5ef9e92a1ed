/*
 * Sends a job step's outputs to Teams through the Graph Teams client. The destinations and message
 * are read from the step and tokenized. Distribute then splits the destinations into chat users
 * and channels and sends each group in one client call. GetDistributionDetails and
 * LoadFromDistributionDetails save and restore these values under the User, Text and ChatType
 * keys.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Tokenizer;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
using ElneNia.Utils.Service;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Office365.Distribution.Teams;

/// <summary>
/// Posts a job step's outputs to Teams: each ';'-separated destination in EmailTo is a user (a
/// chat) or "TeamName/ChannelName" (a channel). The message text is TeamsMessage; TeamsChatType
/// Group puts all users in one chat instead of one chat each.
/// </summary>
public class TeamsDistributor : IDistributor
{
    public static string DistributorID => "teams";
    public static string DistributorName => "Microsoft Teams";
    public string ID => DistributorID;
    public string Name => DistributorName;

    private readonly TeamsDistributorSettings _settings;
    private readonly IOffice365ServiceFactory _office365ServiceFactory;

    public string Destinations { get; set; }
    public string Message { get; set; }
    public TeamsChatType ChatType { get; set; }
    public Dictionary<string, Stream> ImageStreams { get; set; }

    public TeamsDistributor(TeamsDistributorSettings settings, IOffice365ServiceFactory office365ServiceFactory)
    {
        _settings = settings;
        _office365ServiceFactory = office365ServiceFactory;
    }

    public void SetJobStepInfo(PropertyStorageBag distributorMetadata)
    {
        Destinations = distributorMetadata.GetProperty("EmailTo", "");
        Message = distributorMetadata.GetProperty("TeamsMessage", "");
        // This Enum.TryParse overload is case-sensitive. A missing or unknown name leaves chatType
        // at the enum's default value, and ChatType takes that value.
        Enum.TryParse(distributorMetadata.GetProperty("TeamsChatType", ""), out TeamsChatType chatType);
        ChatType = chatType;
    }

    public void ExecuteTokenizer(ITokenReplacer replacer)
    {
        Destinations = replacer.TokenizeText(Destinations);
        // Text tokens are replaced first and image tokens in the result second; the reported
        // streams replace ImageStreams.
        Message = replacer.TokenizeImages(replacer.TokenizeText(Message), out var usedStreams);
        ImageStreams = usedStreams;
    }

    public DistributionDetails GetDistributionDetails()
    {
        return new DistributionDetails(ID)
        {
            DistributorFields = new Dictionary<string, string>
            {
                { "User", Destinations }, { "Text", Message }, { "ChatType", ChatType.ToString() }
            },
            ImageStreams = ImageStreams
        };
    }

    public void LoadFromDistributionDetails(DistributionDetails details)
    {
        Destinations = details.DistributorFields.GetValueOrDefault("User", "");
        Message = details.DistributorFields.GetValueOrDefault("Text", "");
        // Same parse rule as SetJobStepInfo, so an unreadable value falls back to the enum's
        // default.
        Enum.TryParse(details.DistributorFields.GetValueOrDefault("ChatType", ""), out TeamsChatType chatType);
        ChatType = chatType;
        ImageStreams = details.ImageStreams;
    }

    public async Task Distribute(StreamFactory streamFactory, ITempFileService tempFolder, RuntimeJobV5 job, List<ISendFile> files,
        ILogger logger, CancellationToken cancellationToken)
    {
        // Splitting happens after tokenizing, so "alice@x; Sales/General ;" becomes alice@x and
        // Sales/General. An empty result throws before any client is created.
        var destinations = (Destinations ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (destinations.Count == 0)
        {
            throw new Exception("Missing Recipients for Teams step");
        }

        var client = new GraphTeamsClient(_office365ServiceFactory, logger);
        // Any entry containing '/' counts as a channel and every other entry as a user, so
        // "Sales/General" goes to channels and "alice@x" to users.
        var users = destinations.Where(x => !x.Contains('/')).ToList();
        var channels = destinations.Where(x => x.Contains('/')).ToList();
        // A null list becomes empty, so the messages still go out without files.
        files ??= new List<ISendFile>();

        if (users.Count > 0)
        {
            // Users are sent first, so if this call throws, the channel messages are not sent. The
            // last argument asks for one shared chat only when ChatType is Group.
            await client.SendChatMessageWithFile(users, Message, files, ImageStreams, ChatType == TeamsChatType.Group);
        }
        if (channels.Count > 0)
        {
            await client.SendChannelMessageWithFile(channels, Message, files, ImageStreams);
        }
    }

    public void SendErrorsFile(string errorsFile)
    {
    }

    public Task<string> ConnectionError(ITokenReplacer tokenReplacer, ILogger logger = null)
    {
        // Always reports no error; the settings are checked only in Test.
        return Task.FromResult(string.Empty);
    }

    public async Task Test()
    {
        _settings.CheckThrowValid();
        // After validating the settings, sends a real message with no files to the configured test
        // channel.
        await new GraphTeamsClient(_office365ServiceFactory, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance).SendChannelMessageWithFile([_settings.TestTeamChannel],
            "SoltaRo test message", new List<ISendFile>());
    }

    public void Dispose()
    {
    }
}
