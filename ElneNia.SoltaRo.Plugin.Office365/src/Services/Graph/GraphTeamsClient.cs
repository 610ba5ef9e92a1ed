/*
 * Sends Microsoft Teams messages through Microsoft Graph, either to chats created from a list of
 * member addresses or to channels given as "TeamName/ChannelName". When files are included, they
 * are uploaded first. Chat files go through GraphDriveClient and are shared with the members;
 * channel files go into each channel's files folder. BuildChatMessage then combines the uploaded
 * items and the HTML text into one message with file reference attachments and an Adaptive Card
 * holding the text and inline images. Teams and channels are found by exact display-name match
 * within the signed-in user's joined teams. Graph errors are rethrown as plain Exceptions that
 * carry the Graph error code and message.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph.Model;
using ElneNia.Utils.Static;
using AdaptiveCards;
using HtmlAgilityPack;
using System.Web;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph;

/// <summary>
/// Every Graph request in this class goes through Client, which comes from the GraphClient base
/// built from the same service factory.
/// </summary>
public class GraphTeamsClient : GraphClient
{
    /// <summary>
    /// Kept so that GraphDriveClient and GraphUsersClient helpers can be created on demand for file
    /// uploads and user lookups.
    /// </summary>
    private readonly IOffice365ServiceFactory _office365ServiceFactory;
    private readonly ILogger _logger;

    public GraphTeamsClient(IOffice365ServiceFactory office365ServiceFactory, ILogger logger) : base(
        office365ServiceFactory)
    {
        _office365ServiceFactory = office365ServiceFactory;
        _logger = logger;
    }

    /// <summary>
    /// Wraps the text in a plain-text ChatMessage and hands it to the private overload, which
    /// creates a chat with these members plus the signed-in user.
    /// </summary>
    public async Task SendChatMessage(List<string> chatMembers, string message)
    {
        var chatMessage = new ChatMessage
        {
            Body = new ItemBody
            {
                Content = message,
                ContentType = BodyType.Text
            }
        };

        await SendChatMessage(chatMembers, chatMessage);
    }

    /// <summary>
    /// Only teams the signed-in user has joined are returned, so GetTeamAsync cannot find a team
    /// the user is not a member of.
    /// </summary>
    public async Task<TeamCollectionResponse?> GetTeamsAsync()
    {
        try
        {
            return await Client.Me.JoinedTeams.GetAsync();
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to get Teams list: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }

    /// <summary>
    /// The files are uploaded and shared with all members once, before any message is built. With
    /// more than one member and groupChat false, each member gets a separate chat with the sender,
    /// and a failure for one member is logged without stopping the others. Otherwise a single chat
    /// holding everyone is created and any error propagates. Example: [a, b] with groupChat false
    /// gives two one-on-one chats; with groupChat true it gives one group chat of a, b and the
    /// sender.
    /// </summary>
    public async Task SendChatMessageWithFile(List<string> chatMembers, string text, List<ISendFile> files,
        Dictionary<string, Stream>? imageStreams = null, bool groupChat = false)
    {
        var driveClient = new GraphDriveClient(_office365ServiceFactory, _logger);

        var driveItems = await driveClient.CreateAndShareFiles(files, chatMembers);

        if (chatMembers.Count > 1 && !groupChat)
        {
            foreach (var chatMember in chatMembers)
            {
                try
                {
                    // The message is rebuilt for each recipient, so every chat gets its own
                    // attachment and hosted-content ids.
                    var chatMessage = BuildChatMessage(text, driveItems, imageStreams);

                    await SendChatMessage([chatMember], chatMessage);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to send chat message to user '" + chatMember + "'.");
                }
            }
        }
        else
        {
            var chatMessage = BuildChatMessage(text, driveItems, imageStreams);

            await SendChatMessage(chatMembers, chatMessage);
        }
    }

    /// <summary>
    /// Groups destinations by team so each team is resolved once. Example: ["Sales/General",
    /// "Sales/News", "Ops/General"] becomes Sales→[General, News] and Ops→[General]. An entry
    /// without exactly one '/' (such as "Sales" or "A/B/C") throws before anything is sent.
    /// </summary>
    public async Task SendChannelMessageWithFile(List<string> teamChannelList, string text, List<ISendFile> files,
        Dictionary<string, Stream>? imageStreams = null)
    {
        var channelsByTeam = new Dictionary<string, List<string>>();
        foreach (var teamChannel in teamChannelList)
        {
            var teamChannelSplit = teamChannel.Split('/', StringSplitOptions.None);
            if (teamChannelSplit.Length != 2)
            {
                throw new Exception("Invalid Teams Channel: " + teamChannel +
                                    ". A valid destination needs to include the team name and channel in the following format 'TeamName/TeamChannel'");
            }

            var teamName = teamChannelSplit[0];
            var channelName = teamChannelSplit[1];

            if (!channelsByTeam.ContainsKey(teamName))
            {
                channelsByTeam.Add(teamName, [channelName]);
            }
            else
            {
                channelsByTeam[teamName].Add(channelName);
            }
        }

        foreach (var (teamName, channels) in channelsByTeam)
        {
            await SendChannelMessageWithFile(teamName, channels, text, files, imageStreams);
        }
    }

    /// <summary>
    /// Resolves the team, checks that its group drive exists, then for each channel resolves it,
    /// uploads the files into that channel's folder and posts the message. Files are therefore
    /// uploaded again for every channel. A missing channel throws after earlier channels have
    /// already been posted to. The outer catch also wraps the not-found exceptions raised here, so
    /// their text ends up nested inside "SharePoint Graph Api: Error:".
    /// </summary>
    public async Task SendChannelMessageWithFile(string teamName, List<string> channels, string text,
        List<ISendFile> files, Dictionary<string, Stream>? imageStreams = null)
    {
        try
        {
            var team = await GetTeamAsync(teamName);

            if (team == null)
            {
                throw new Exception("SharePoint Graph -  Unable to get Team: " + teamName);
            }

            // A null drive is reported the same way as a missing team.
            var drive = await Client.Groups[team.Id].Drive.GetAsync();

            if (drive == null)
            {
                throw new Exception("SharePoint Graph -  Unable to get Team: " + teamName);
            }

            foreach (var channel in channels)
            {
                var channelObj = await GetChannelAsync(team.Id, channel);

                if (channelObj == null)
                {
                    throw new Exception("SharePoint Graph -  Unable to get channel: " + channel);
                }

                var driveItems = await CreateChannelFiles(files, team.Id, channelObj.Id);

                var chatMessage = BuildChatMessage(text, driveItems, imageStreams);

                await SendChannelMessage(team.Id, channelObj.Id, chatMessage);
            }
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to send channel message with file: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }

    /// <summary>
    /// Splits on '|' and accepts one or two parts: "Team|Channel" yields two parts, while "A|B|C"
    /// throws.
    /// </summary>
    private static string[] ParseLocation(string teamLocation)
    {
        // parse location by |
        var locations = teamLocation.Split('|', StringSplitOptions.None);

        if (locations.Length > 2 || locations.Length < 1)
        {
            throw new Exception(teamLocation + " is not a valid Teams location");
        }

        return locations;
    }

    private async Task SendChatMessage(List<string> chatMembers, ChatMessage message)
    {
        try
        {
            var members = new List<ConversationMember>();

            // add authenticated user as member of chat
            var activeUser = await Client.Me.GetAsync();
            // Contains uses exact, case-sensitive string equality, so the sender's address in
            // different casing is added a second time.
            if (activeUser != null && !chatMembers.Contains(activeUser.Mail))
            {
                chatMembers.Add(activeUser.Mail);
            }

            var usersClient = new GraphUsersClient(_office365ServiceFactory);
            foreach (var chatMember in chatMembers)
            {
                var user = await usersClient.GetUserAsync(chatMember);

                members.Add(new AadUserConversationMember
                {
                    Roles = ["owner"],
                    AdditionalData = new Dictionary<string, object>
                    {
                        { "user@odata.bind", "https://graph.microsoft.com/v1.0/users('" + user.Id + "')" }
                    }
                });
            }

            // This happens only when the input list is empty and the signed-in user could not be
            // read.
            if (!members.Any())
            {
                return;
            }

            var chat = await Client.Chats.PostAsync(new Chat
            {
                ChatType = members.Count > 2 ? ChatType.Group : ChatType.OneOnOne,
                Members = members
            });

            await Client.Chats[chat.Id].Messages.PostAsync(message);
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to send chat message: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }

    /// <summary>
    /// Input is trimmed, but the display-name comparison is exact and case-sensitive, and the first
    /// of several same-named teams wins.
    /// </summary>
    private async Task<Team?> GetTeamAsync(string teamName)
    {
        teamName = teamName.Trim();
        var teams = await GetTeamsAsync();

        return teams.Value.FirstOrDefault(x => x.DisplayName == teamName);
    }

    /// <summary>
    /// Matching follows the same rules as GetTeamAsync, applied within a single team's channels.
    /// </summary>
    private async Task<Channel?> GetChannelAsync(string teamId, string channelName)
    {
        channelName = channelName.Trim();
        var channels = await GetChannelsAsync(teamId);

        return channels.Value.FirstOrDefault(x => x.DisplayName == channelName);
    }

    private async Task<ChannelCollectionResponse?> GetChannelsAsync(string teamId)
    {
        try
        {
            return await Client.Teams[teamId].Channels.GetAsync();
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to get Teams Channels: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }

    private async Task SendChannelMessage(string teamId, string channelId, ChatMessage message)
    {
        try
        {
            await Client.Teams[teamId].Channels[channelId].Messages.PostAsync(message);
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to send channel message: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }

    /// <summary>
    /// Resolves the team and channel by name and posts plain text; it has no null checks of its
    /// own.
    /// </summary>
    private async Task SendChannelMessage(string teamName, string channelName, string message)
    {
        var chatMessage = new ChatMessage
        {
            Body = new ItemBody
            {
                Content = message,
                ContentType = BodyType.Text
            }
        };

        var team = await GetTeamAsync(teamName);
        var channel = await GetChannelAsync(team.Id, channelName);

        await SendChannelMessage(team.Id, channel.Id, chatMessage);
    }

    /// <summary>
    /// Fetches the channel's files folder once, then uploads each file to the folder's WebUrl plus
    /// its output name. Items are returned in the same order as the input files.
    /// </summary>
    private async Task<List<DriveItem>> CreateChannelFiles(List<ISendFile> files, string teamId, string channelId)
    {
        try
        {
            var driveClient = new GraphDriveClient(_office365ServiceFactory, _logger);
            var driveItems = new List<DriveItem>();
            var filesFolder = await Client.Teams[teamId].Channels[channelId].FilesFolder.GetAsync();
            foreach (var file in files)
            {
                var sharePointUrl = new SharePointUrl(filesFolder.WebUrl, file.OutputFileName);
                var driveItem = await driveClient.CreateFolderAndFile(sharePointUrl, file.SourceStream);
                driveItems.Add(driveItem);
            }

            return driveItems;
        }
        catch (ODataError ex)
        {
            throw new Exception(
                $"SharePoint Graph -  Unable to create channel files: {Environment.NewLine} Code: {ex.Error?.Code} {Environment.NewLine} Message: {ex.Error?.Message}");
        }
        catch (Exception ex)
        {
            throw new Exception($"SharePoint Graph Api: Error: {ex}");
        }
    }

    /// <summary>
    /// Turns the uploaded items and the HTML text into a ChatMessage. Each file becomes a
    /// "reference" attachment, inline PNGs become hosted contents, and the text and images are laid
    /// out in order inside one Adaptive Card attachment.
    /// </summary>
    private ChatMessage BuildChatMessage(string text, List<DriveItem> driveItems, 
        Dictionary<string, Stream>? imageStreams)
    {
        var attachments = new List<ChatMessageAttachment>();
        foreach (var item in driveItems)
        {
            // Each item needs a web url, a name and the "@content.downloadUrl" entry; the UniqueId
            // value in that url becomes the attachment id.
            if (item?.WebUrl == null || item.Name == null || item.AdditionalData == null 
                || !item.AdditionalData.ContainsKey("@content.downloadUrl"))
            {
                throw new Exception("SharePoint Graph -  Unable to save file");
            }

            var fileName = HttpUtility.UrlPathEncode(item.Name);
            // Cuts WebUrl right after the URL-encoded file name, dropping anything after it.
            // Example: name "a b.pdf" encodes to "a%20b.pdf", so ".../Docs/a%20b.pdf?web=1"
            // becomes ".../Docs/a%20b.pdf".
            var webUrl = item.WebUrl.Substring(0, item.WebUrl.IndexOf(fileName, StringComparison.Ordinal) + fileName.Length);
            var downloadUrl = item.AdditionalData["@content.downloadUrl"].ToString();
            if (String.IsNullOrEmpty(downloadUrl))
            {
                throw new Exception("SharePoint Graph -  Unable to save file: " + item.Name);
            }

            // If the download url has no UniqueId query value, the attachment Id is null.
            var query = new Uri(downloadUrl).Query;
            var queryDictionary = HttpUtility.ParseQueryString(query);
            var uniqueId = queryDictionary.Get("UniqueId");
            attachments.Add(new ChatMessageAttachment
            {
                Id = uniqueId,
                ContentType = "reference",
                ContentUrl = webUrl,
                Name = item.Name
            });
        }
        
        // Inline PNG data URIs are decoded into streams under a new id, and each img element is
        // replaced by that id. The id then stays in the plain text as a placeholder marking the
        // image's position.
        var doc = new HtmlDocument();
        doc.LoadHtml(text);
        
        var imgNodes = doc.DocumentNode.SelectNodes("//img");
        var combinedImageStreams = new Dictionary<string, Stream>();
        if (imgNodes != null)
        {
            // Loops over a copied list because nodes are replaced inside the loop; images in other
            // formats or with ordinary URLs are left unchanged.
            foreach (var img in imgNodes.ToList())
            {
                var src = img.Attributes["src"].Value;
                if (src.StartsWith("data:image/png;base64,"))
                {
                    var bytes = Convert.FromBase64String(src.Substring("data:image/png;base64,".Length));
                    var imgUniqueId = Utility.CreateId();
                    combinedImageStreams[imgUniqueId] = new MemoryStream(bytes);
                    img.ParentNode.ReplaceChild(HtmlNode.CreateNode(imgUniqueId), img);
                }
            }

            // The HTML is re-serialized only when the document contained any img elements.
            using var memoryStream = new MemoryStream();
            doc.Save(memoryStream);
            text = memoryStream.ReadContents();
        }

        var plainText= Utility.ConvertHtmlToPlainText(text);

        // Each line break is doubled, so "a\nb" becomes "a\n\nb" and the lines stay as separate
        // paragraphs in the card text.
        plainText = plainText.Replace("\n", "\n\n");

        if (imageStreams != null)
        {
            // Caller images are merged under their own keys and are expected to appear in the text
            // as placeholders; a key that already exists makes Add throw.
            imageStreams.ToList().ForEach(x => combinedImageStreams.Add(x.Key, x.Value));
        }

        // Sorts keys by where they first appear in the text. A key that never appears sorts first
        // with -1, is skipped in the layout loop, but is still sent as hosted content.
        var sortedImageKeys = combinedImageStreams.Select(x => x.Key).OrderBy(x => plainText.IndexOf(x, StringComparison.Ordinal)).ToList();

        var card = new AdaptiveCard(new AdaptiveSchemaVersion(1, 5));

        if (sortedImageKeys.Count > 0)
        {
            // Walks the text from left to right: the text before a placeholder becomes a
            // TextBlock, the placeholder becomes an Image, and the text is cut just past it.
            // Example: "Hi K1 there K2 end" gives "Hi ", K1, " there ", K2, and then " end" is
            // added after the loop.
            foreach (var imageKey in sortedImageKeys)
            {
                if (plainText.Contains(imageKey))
                {
                    var plainTextsBefore = plainText.Split(imageKey);
                    if (plainTextsBefore.Length > 1)
                    {
                        card.Body.Add(new AdaptiveTextBlock
                        {
                            Text = plainTextsBefore[0],
                            Wrap = true,
                            Size = AdaptiveTextSize.Medium
                        });
                    }

                    // The relative url points to the hosted content that carries the same id as
                    // its temporaryId in this message.
                    card.Body.Add(new AdaptiveImage
                    {
                        Id = imageKey,
                        Type = "Image",
                        Url = new Uri($"../hostedContents/" + imageKey + "/$value", UriKind.Relative),
                        AdditionalProperties = new SerializableDictionary<string, object?>()
                        {
                            { "msTeams", new Dictionary<string, object> { { "allowExpand", true } } }
                        }
                    });

                    plainText = plainText.Substring(plainText.IndexOf(imageKey, StringComparison.Ordinal) + imageKey.Length);
                }
            }
        }

        // Any text left after the last image becomes the final block; if there were no images,
        // this is the whole text.
        if (!string.IsNullOrEmpty(plainText))
        {
            card.Body.Add(new AdaptiveTextBlock
            {
                Text = plainText,
                Wrap = true,
                Size = AdaptiveTextSize.Medium
            });
        }

        // Every merged image, placed or not, is read into bytes and sent as PNG hosted content,
        // keyed by its id.
        var hostedContents =
            combinedImageStreams == null ? [] :
            combinedImageStreams.Select(x => new ChatMessageHostedContent
            {
                ContentBytes = x.Value.ToBytes(),
                ContentType = "image/png",
                AdditionalData = new Dictionary<string, object?>()
                {
                    { "@microsoft.graph.temporaryId", x.Key }
                }
            }).ToList();

        // The serialized card is added last, after the file attachments, with the adaptive card
        // content type.
        var cardJson = card.ToJson();
        var attachmentUniqueId = Utility.CreateId();
        attachments.Add(new ChatMessageAttachment
        {
            Id = attachmentUniqueId,
            ContentType = "application/vnd.microsoft.card.adaptive",
            Content = cardJson
        });

        // The HTML body carries an attachment tag for each attachment, so the files and the card
        // are shown in the message.
        return new ChatMessage
        {
            Body = new ItemBody
            {
                ContentType = BodyType.Html,
                Content = $"<attachment id=={attachmentUniqueId}></attachment>" +
                          Environment.NewLine +
                          string.Join(" ", attachments.Select(x => $"<attachment id=\"{x.Id}\"></attachment>"))
            },
            Attachments = attachments,
            HostedContents = hostedContents
        };
    }
}
