// Stand-in for Microsoft Graph (v1.0): a loopback server holding users, SharePoint sites with their
// document libraries, the signed-in user's OneDrive, chats and sent mail in memory. It serves the
// routes 015's Graph clients call and keeps what they send (files, messages, mails) for tests to read.
// A team is a group with its own library, whose top folders are its channels.
// It also answers the Microsoft sign-in (authorize and token, under {tenant}/oauth2/v2.0/) that the
// app's Microsoft 365 pane goes through: a code for the signed-in user, exchanged for a bearer token
// (no credentials are checked).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GraphServer;

public class GraphItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string DriveId { get; set; }
    public string ParentId { get; set; }
    public bool IsFolder { get; set; }
    public byte[] Content { get; set; } = [];
    public string WebUrl { get; set; }
    public DateTime Created { get; set; } = DateTime.UtcNow;
}

public class GraphDrive
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string WebUrl { get; set; }
    public string RootId { get; set; }
}

public class GraphSite
{
    public string Id { get; set; }
    public string HostPath { get; set; }
    public string DisplayName { get; set; }
    public string WebUrl { get; set; }
    public string DriveId { get; set; }
}

public record GraphUser(string Id, string Mail, string DisplayName);

public record GraphTeam(string Id, string DisplayName, string DriveId);

public class GraphStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly object _lock = new();
    private int _nextId;
    private readonly Dictionary<string, (string DriveId, string FolderId, string Name, MemoryStream Data)> _sessions = new();
    private readonly Dictionary<string, (string ClientId, string RedirectUri, string Challenge)> _codes = new();
    private readonly HashSet<string> _refreshTokens = new();

    public string BaseUrl { get; private set; }
    public List<GraphUser> Users { get; } = new();
    public List<GraphSite> Sites { get; } = new();
    public List<GraphDrive> Drives { get; } = new();
    public List<GraphTeam> Teams { get; } = new();
    public List<GraphItem> Items { get; } = new();
    public GraphDrive MyDrive { get; private set; }
    public List<JsonNode> SentMails { get; } = new();
    public List<JsonNode> ChatMessages { get; } = new();
    public List<JsonNode> Chats { get; } = new();
    public List<JsonNode> Invites { get; } = new();
    /// <summary>The access tokens the sign-in has issued.</summary>
    public List<string> IssuedTokens { get; } = new();

    private GraphStandIn(WebApplication app) => _app = app;

    /// <summary>Starts on 127.0.0.1 at the given port (0 = a free port); the signed-in user is me.</summary>
    public static async Task<GraphStandIn> StartAsync(GraphUser me, string myDriveWebUrl, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new GraphStandIn(app);
        server.Users.Add(me);
        server.MyDrive = server.AddDrive("OneDrive", myDriveWebUrl);
        app.Run(server.Handle);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        server.BaseUrl = address.TrimEnd('/') + "/v1.0";
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private string NewId(string prefix) => prefix + Interlocked.Increment(ref _nextId);

    private GraphDrive AddDrive(string name, string webUrl)
    {
        var drive = new GraphDrive { Id = NewId("d"), Name = name, WebUrl = webUrl.TrimEnd('/') };
        var root = new GraphItem { Id = NewId("i"), Name = "root", DriveId = drive.Id, IsFolder = true, WebUrl = drive.WebUrl };
        drive.RootId = root.Id;
        Drives.Add(drive);
        Items.Add(root);
        return drive;
    }

    /// <summary>A site at https://host/path whose document library is at its libraryName.</summary>
    public GraphSite AddSite(string siteUrl, string displayName, string libraryName)
    {
        var uri = new Uri(siteUrl.TrimEnd('/'));
        var drive = AddDrive("Documents", uri.AbsoluteUri + "/" + Uri.EscapeDataString(libraryName));
        var site = new GraphSite { Id = NewId("s"), HostPath = uri.Host + ":" + uri.AbsolutePath, DisplayName = displayName, WebUrl = uri.AbsoluteUri, DriveId = drive.Id };
        Sites.Add(site);
        return site;
    }

    /// <summary>A team the signed-in user has joined, its library at libraryUrl with a folder per channel.</summary>
    public GraphTeam AddTeam(string displayName, string libraryUrl, params string[] channels)
    {
        var drive = AddDrive("Documents", libraryUrl);
        foreach (var channel in channels)
            EnsureFolders(drive.Id, [channel]);
        var team = new GraphTeam(NewId("t"), displayName, drive.Id);
        Teams.Add(team);
        return team;
    }

    /// <summary>Adds a file (and the folders of its '/'-separated path) to a drive.</summary>
    public GraphItem AddFile(string driveId, string path, byte[] content)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var folder = EnsureFolders(driveId, parts[..^1]);
        return PutFile(driveId, folder.Id, parts[^1], content);
    }

    public GraphItem FindByPath(string driveId, string path)
    {
        var item = Items.First(x => x.Id == Drives.First(d => d.Id == driveId).RootId);
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            item = Items.FirstOrDefault(x => x.ParentId == item.Id && x.Name == name);
            if (item == null) return null;
        }
        return item;
    }

    private GraphItem EnsureFolders(string driveId, IEnumerable<string> names)
    {
        var folder = Items.First(x => x.Id == Drives.First(d => d.Id == driveId).RootId);
        foreach (var name in names)
        {
            var parent = folder;
            folder = Items.FirstOrDefault(x => x.ParentId == parent.Id && x.Name == name)
                     ?? AddItem(new GraphItem { Name = name, DriveId = driveId, ParentId = parent.Id, IsFolder = true });
        }
        return folder;
    }

    private GraphItem AddItem(GraphItem item)
    {
        var parent = Items.First(x => x.Id == item.ParentId);
        item.Id = NewId("i");
        item.WebUrl = parent.WebUrl + "/" + Uri.EscapeDataString(item.Name);
        Items.Add(item);
        return item;
    }

    private GraphItem PutFile(string driveId, string folderId, string name, byte[] content)
    {
        var existing = Items.FirstOrDefault(x => x.ParentId == folderId && x.Name == name);
        if (existing != null)
        {
            existing.Content = content;
            return existing;
        }
        return AddItem(new GraphItem { Name = name, DriveId = driveId, ParentId = folderId, Content = content });
    }

    private static string Normalize(string url) => new Uri(url).AbsoluteUri.TrimEnd('/');

    private JsonObject ItemJson(GraphItem item)
    {
        var json = new JsonObject
        {
            ["id"] = item.Id,
            ["name"] = item.Name,
            ["webUrl"] = item.WebUrl,
            ["size"] = item.Content.Length,
            ["createdDateTime"] = item.Created,
            ["lastModifiedDateTime"] = item.Created,
            ["parentReference"] = new JsonObject { ["driveId"] = item.DriveId, ["id"] = item.ParentId }
        };
        if (item.IsFolder)
            json["folder"] = new JsonObject { ["childCount"] = Items.Count(x => x.ParentId == item.Id) };
        else
        {
            // Every file reports application/octet-stream, whereas Graph gives a type that depends
            // on the file.
            json["file"] = new JsonObject { ["mimeType"] = "application/octet-stream" };
            json["@content.downloadUrl"] = $"{BaseUrl}/download.aspx?UniqueId={item.Id}";
        }
        return json;
    }

    private JsonObject DriveJson(GraphDrive drive) => new()
    {
        ["id"] = drive.Id, ["name"] = drive.Name, ["webUrl"] = drive.WebUrl, ["driveType"] = "documentLibrary"
    };

    private JsonObject SiteJson(GraphSite site) => new()
    {
        ["id"] = site.Id, ["name"] = site.DisplayName, ["displayName"] = site.DisplayName, ["webUrl"] = site.WebUrl,
        ["siteCollection"] = new JsonObject { ["hostname"] = new Uri(site.WebUrl).Host }
    };

    private static JsonObject UserJson(GraphUser user) => new() { ["id"] = user.Id, ["mail"] = user.Mail, ["displayName"] = user.DisplayName };

    private static JsonObject List(IEnumerable<JsonNode> values) => new() { ["value"] = new JsonArray(values.ToArray()) };

    private static async Task Write(HttpContext ctx, int status, JsonNode body = null)
    {
        ctx.Response.StatusCode = status;
        if (body != null)
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(body.ToJsonString());
        }
    }

    private static Task NotFound(HttpContext ctx, string what) =>
        Write(ctx, 404, new JsonObject { ["error"] = new JsonObject { ["code"] = "itemNotFound", ["message"] = what + " not found" } });

    private async Task Handle(HttpContext ctx)
    {
        if (ctx.Request.Path.StartsWithSegments("/upload"))
        {
            await Upload(ctx);
            return;
        }
        var signIn = Regex.Match(ctx.Request.Path.Value ?? "", "^/[^/]+/oauth2/v2.0/(authorize|token)$");
        if (signIn.Success)
        {
            await (signIn.Groups[1].Value == "authorize" ? Authorize(ctx) : Token(ctx));
            return;
        }
        // Any bearer value is accepted; the token is never compared with IssuedTokens, unlike
        // Graph, which validates it.
        if (!(ctx.Request.Headers.Authorization.FirstOrDefault()?.StartsWith("Bearer ") ?? false))
        {
            await Write(ctx, 401, new JsonObject { ["error"] = new JsonObject { ["code"] = "InvalidAuthenticationToken", ["message"] = "Access token is empty." } });
            return;
        }

        var path = Uri.UnescapeDataString(ctx.Request.Path.Value ?? "");
        if (!path.StartsWith("/v1.0/"))
        {
            await NotFound(ctx, path);
            return;
        }
        path = path["/v1.0".Length..];
        var method = ctx.Request.Method;
        JsonNode body = null;
        if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.TransferEncoding.Count > 0)
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var text = await reader.ReadToEndAsync();
            body = text.Length > 0 ? JsonNode.Parse(text) : null;
        }

        Match m;
        // /me is always the first user, the one StartAsync added, whatever token is sent.
        if (method == "GET" && path == "/me")
            await Write(ctx, 200, UserJson(Users[0]));
        else if (method == "GET" && (m = Regex.Match(path, "^/users/([^/]+)$")).Success)
        {
            var user = Users.FirstOrDefault(x => x.Id == m.Groups[1].Value || string.Equals(x.Mail, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            await (user == null ? NotFound(ctx, "user") : Write(ctx, 200, UserJson(user)));
        }
        else if (method == "GET" && path == "/me/drive")
            await Write(ctx, 200, DriveJson(MyDrive));
        else if (method == "GET" && path == "/me/joinedTeams")
            await Write(ctx, 200, List(Teams.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["displayName"] = x.DisplayName })));
        else if ((m = Regex.Match(path, "^/(groups|teams)/([^/]+)/(drive|channels)(?:/([^/]+)/(filesFolder|messages))?$")).Success)
            await TeamRoute(ctx, method, m, body);
        else if (method == "POST" && path == "/me/sendMail")
        {
            // The mail is only stored, never delivered.
            lock (_lock) SentMails.Add(body);
            await Write(ctx, 202);
        }
        else if (method == "GET" && path == "/sites")
            await Write(ctx, 200, List(Sites.Select(SiteJson)));
        else if (method == "GET" && (m = Regex.Match(path, "^/sites/([^/]+(?::/.*)?)/drive$")).Success)
        {
            var site = Sites.FirstOrDefault(x => x.Id == m.Groups[1].Value || x.HostPath == m.Groups[1].Value);
            await (site == null ? NotFound(ctx, "site") : Write(ctx, 200, DriveJson(Drives.First(x => x.Id == site.DriveId))));
        }
        else if (method == "GET" && (m = Regex.Match(path, "^/sites/(.+)$")).Success)
        {
            var key = m.Groups[1].Value.TrimEnd('/');
            var site = Sites.FirstOrDefault(x => x.Id == key || x.HostPath.TrimEnd('/') == key);
            await (site == null ? NotFound(ctx, "site") : Write(ctx, 200, SiteJson(site)));
        }
        else if (method == "GET" && (m = Regex.Match(path, "^/shares/u!([^/]+)/driveItem$")).Success)
        {
            var encoded = m.Groups[1].Value.Replace('_', '/').Replace('-', '+');
            var url = Encoding.UTF8.GetString(Convert.FromBase64String(encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=')));
            var item = Items.FirstOrDefault(x => Normalize(x.WebUrl) == Normalize(url));
            await (item == null ? NotFound(ctx, "share") : Write(ctx, 200, ItemJson(item)));
        }
        else if ((m = Regex.Match(path, "^/drives/([^/]+)/(root|items/([^/:]+))(?::/(.+?):)?(/[a-zA-Z]+)?$")).Success)
            await DriveRoute(ctx, method, m, body);
        else if (method == "POST" && path == "/chats")
        {
            var chat = body!.AsObject();
            chat["id"] = NewId("c");
            lock (_lock) Chats.Add(chat);
            await Write(ctx, 201, chat.DeepClone());
        }
        else if (method == "POST" && (m = Regex.Match(path, "^/chats/([^/]+)/messages$")).Success)
        {
            body!["chatId"] = m.Groups[1].Value;
            lock (_lock) ChatMessages.Add(body);
            await Write(ctx, 201, new JsonObject { ["id"] = NewId("m") });
        }
        else
            await NotFound(ctx, method + " " + path);
    }

    private async Task DriveRoute(HttpContext ctx, string method, Match m, JsonNode body)
    {
        var drive = Drives.FirstOrDefault(x => x.Id == m.Groups[1].Value);
        if (drive == null)
        {
            await NotFound(ctx, "drive");
            return;
        }
        var itemId = m.Groups[3].Success && m.Groups[3].Value != "root" ? m.Groups[3].Value : drive.RootId;
        var item = Items.FirstOrDefault(x => x.Id == itemId && x.DriveId == drive.Id);
        var subPath = m.Groups[4].Success ? m.Groups[4].Value : null;
        var action = m.Groups[5].Success ? m.Groups[5].Value : "";
        if (item == null)
        {
            await NotFound(ctx, "item");
            return;
        }

        lock (_lock)
        {
            if (subPath != null && method == "PATCH" && action == "")
            {
                // PATCH root:/a/b: with a folder facet creates the folders of the path.
                item = EnsureFolders(drive.Id, (ItemPath(item) + "/" + subPath).Split('/', StringSplitOptions.RemoveEmptyEntries));
                _ = Write(ctx, 200, ItemJson(item));
                return;
            }
            if (subPath != null && method == "POST" && action == "/createUploadSession")
            {
                var id = NewId("u");
                _sessions[id] = (drive.Id, item.Id, subPath, new MemoryStream());
                _ = Write(ctx, 200, new JsonObject
                {
                    ["uploadUrl"] = BaseUrl.Replace("/v1.0", "") + "/upload/" + id,
                    ["expirationDateTime"] = DateTime.UtcNow.AddHours(1),
                    ["nextExpectedRanges"] = new JsonArray("0-")
                });
                return;
            }
            if (subPath != null)
            {
                // The path after root: is matched only as a single direct child name, so a nested
                // path such as a/b.txt is not found here, unlike Graph, which walks it.
                var target = Items.FirstOrDefault(x => x.ParentId == item.Id && x.Name == subPath);
                if (target == null)
                {
                    _ = NotFound(ctx, subPath);
                    return;
                }
                item = target;
            }
        }

        switch (method, action)
        {
            case ("GET", ""):
                await Write(ctx, 200, ItemJson(item));
                break;
            case ("GET", "/children"):
                // Children come back in one list with no @odata.nextLink paging.
                await Write(ctx, 200, List(Items.Where(x => x.ParentId == item.Id).Select(ItemJson)));
                break;
            case ("GET", "/content"):
                ctx.Response.ContentType = "application/octet-stream";
                await ctx.Response.Body.WriteAsync(item.Content);
                break;
            case ("POST", "/children"):
                GraphItem folder;
                lock (_lock) folder = EnsureFolders(drive.Id, Path.Combine(ItemPath(item), body!["name"]!.GetValue<string>()).Split('/', StringSplitOptions.RemoveEmptyEntries));
                await Write(ctx, 201, ItemJson(folder));
                break;
            case ("POST", "/invite"):
                lock (_lock) Invites.Add(body);
                // The invite is only recorded; the answer is an empty list instead of the
                // permissions Graph returns.
                await Write(ctx, 200, List([]));
                break;
            case ("PATCH", ""):
                lock (_lock) item.Name = body?["name"]?.GetValue<string>() ?? item.Name;
                await Write(ctx, 200, ItemJson(item));
                break;
            case ("DELETE", ""):
                // Only the item and its direct children are removed; deeper descendants stay in
                // Items, whereas Graph deletes the whole subtree.
                lock (_lock) Items.RemoveAll(x => x.Id == item.Id || x.ParentId == item.Id);
                await Write(ctx, 204);
                break;
            default:
                await NotFound(ctx, method + " " + action);
                break;
        }
    }

    private async Task TeamRoute(HttpContext ctx, string method, Match m, JsonNode body)
    {
        var team = Teams.FirstOrDefault(x => x.Id == m.Groups[2].Value);
        var drive = Drives.FirstOrDefault(x => x.Id == team?.DriveId);
        var channels = Items.Where(x => x.ParentId == drive?.RootId && x.IsFolder).ToList();
        var channel = channels.FirstOrDefault(x => x.Id == m.Groups[4].Value);
        if (drive == null || (m.Groups[4].Success && channel == null))
            await NotFound(ctx, team == null ? "team" : "channel");
        else if (method == "GET" && m.Groups[3].Value == "drive")
            await Write(ctx, 200, DriveJson(drive));
        else if (method == "GET" && !m.Groups[4].Success)
            await Write(ctx, 200, List(channels.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["displayName"] = x.Name })));
        else if (method == "GET" && m.Groups[5].Value == "filesFolder")
            await Write(ctx, 200, ItemJson(channel));
        else if (method == "POST" && m.Groups[5].Value == "messages")
        {
            body!["channelId"] = channel!.Id;
            lock (_lock) ChatMessages.Add(body);
            await Write(ctx, 201, new JsonObject { ["id"] = NewId("m") });
        }
        else
            await NotFound(ctx, method + " " + m.Value);
    }

    private string ItemPath(GraphItem item)
    {
        var names = new List<string>();
        while (item.ParentId != null)
        {
            names.Insert(0, item.Name);
            item = Items.First(x => x.Id == item.ParentId);
        }
        return string.Join("/", names);
    }

    /// <summary>
    /// The sign-in page's answer: a code for the signed-in user, sent back to the redirect address
    /// with the caller's state.
    /// </summary>
    private Task Authorize(HttpContext ctx)
    {
        // Issues a code at once, with no sign-in or consent page and no check of client_id, unlike
        // the Microsoft identity platform.
        var query = ctx.Request.Query;
        var redirectUri = query["redirect_uri"].ToString();
        var code = NewId("code");
        lock (_lock) _codes[code] = (query["client_id"], redirectUri, query["code_challenge"]);
        ctx.Response.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"].ToString()));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The token request: a code issued to the same client and redirect address, its PKCE verifier
    /// matching the challenge, or a refresh token issued before.
    /// </summary>
    private async Task Token(HttpContext ctx)
    {
        var form = await ctx.Request.ReadFormAsync();
        bool granted;
        lock (_lock)
        {
            if (form["grant_type"] == "refresh_token")
                granted = _refreshTokens.Remove(form["refresh_token"].ToString());
            else
            {
                var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                granted = form["grant_type"] == "authorization_code" && _codes.Remove(form["code"].ToString(), out var issued)
                          && issued == (form["client_id"].ToString(), form["redirect_uri"].ToString(), challenge);
            }
        }
        if (!granted)
        {
            await Write(ctx, 400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The code or refresh token is not valid for this client." });
            return;
        }
        var token = new JsonObject
        {
            ["token_type"] = "Bearer",
            ["access_token"] = NewId("at-" + Users[0].Id + "-"),
            ["refresh_token"] = NewId("rt-"),
            ["expires_in"] = 3600,
            ["scope"] = form["scope"].ToString()
        };
        lock (_lock)
        {
            IssuedTokens.Add(token["access_token"]!.GetValue<string>());
            _refreshTokens.Add(token["refresh_token"]!.GetValue<string>());
        }
        await Write(ctx, 200, token);
    }

    /// <summary>PUT of one byte range of an upload session; the last range stores the file.</summary>
    private async Task Upload(HttpContext ctx)
    {
        var id = ctx.Request.Path.Value!.Split('/').Last();
        if (!_sessions.TryGetValue(id, out var session))
        {
            await NotFound(ctx, "upload session");
            return;
        }
        if (ctx.Request.Method == "DELETE")
        {
            _sessions.Remove(id);
            await Write(ctx, 204);
            return;
        }
        // Content-Range: bytes 0-99/250
        var range = Regex.Match(ctx.Request.Headers.ContentRange.ToString(), @"bytes (\d+)-(\d+)/(\d+)");
        // The range's start is not compared with the bytes already received: each PUT is appended
        // in arrival order and completion depends only on the total. Graph checks the ranges.
        await ctx.Request.Body.CopyToAsync(session.Data);
        var total = long.Parse(range.Groups[3].Value);
        if (session.Data.Length < total)
        {
            await Write(ctx, 202, new JsonObject { ["nextExpectedRanges"] = new JsonArray($"{session.Data.Length}-") });
            return;
        }
        GraphItem item;
        lock (_lock)
        {
            _sessions.Remove(id);
            item = PutFile(session.DriveId, session.FolderId, session.Name, session.Data.ToArray());
        }
        await Write(ctx, 201, ItemJson(item));
    }
}
