// Stand-in for Google Drive: a loopback server that signs in service accounts at /token (the
// token_uri of their key) and serves the Drive v3 routes 013 calls (list with a query, metadata,
// download and export, folder creation, multipart upload and update, rename, delete) on files kept
// in memory for tests to read.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace GoogleDrive;

public class DriveEntry
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string MimeType { get; set; }
    public string Parent { get; set; }
    public byte[] Content { get; set; } = [];
    /// <summary>The type of the bytes that were uploaded (e.g. xlsx for a converted sheet).</summary>
    public string UploadedType { get; set; }
    public string Owner { get; set; }
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime Modified { get; set; } = DateTime.UtcNow;
}

public class GoogleDriveStandIn : IAsyncDisposable
{
    public const string FolderType = "application/vnd.google-apps.folder";
    private readonly WebApplication _app;
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _tokens = new();
    private int _nextId;

    /// <summary>The root every Drive call goes to; a service account key's token_uri is BaseUrl + "token".</summary>
    public string BaseUrl { get; private set; }
    public List<DriveEntry> Files { get; } = new();
    /// <summary>The users the service accounts signed in as (the key's "sub" claim, or its own address).</summary>
    public List<string> SignedInAs { get; } = new();

    private GoogleDriveStandIn(WebApplication app) => _app = app;

    public static async Task<GoogleDriveStandIn> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new GoogleDriveStandIn(app);
        app.Run(server.Handle);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        server.BaseUrl = address.TrimEnd('/') + "/";
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Adds a file or folder under a parent id ("root" is My Drive's root).</summary>
    public DriveEntry Add(string parent, string name, string mimeType, byte[] content = null)
    {
        lock (_lock)
        {
            var entry = new DriveEntry { Id = "f" + ++_nextId, Parent = parent, Name = name, MimeType = mimeType, Content = content ?? [], UploadedType = mimeType };
            Files.Add(entry);
            return entry;
        }
    }

    private static JsonObject Json(DriveEntry x) => new()
    {
        ["id"] = x.Id, ["name"] = x.Name, ["mimeType"] = x.MimeType, ["parents"] = new JsonArray(x.Parent),
        ["size"] = x.Content.Length.ToString(), ["createdTime"] = x.Created, ["modifiedTime"] = x.Modified
    };

    private static async Task Write(HttpContext ctx, int status, JsonNode body = null)
    {
        ctx.Response.StatusCode = status;
        if (body != null)
        {
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(body.ToJsonString());
        }
    }

    private static Task Error(HttpContext ctx, int status, string message) =>
        Write(ctx, status, new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message } });

    private async Task Handle(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        var method = ctx.Request.Method;
        if (method == "POST" && path == "/token")
        {
            await Token(ctx);
            return;
        }

        var auth = ctx.Request.Headers.Authorization.ToString();
        string user;
        lock (_lock)
            if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth[7..], out user))
            {
                _ = Error(ctx, 401, "Invalid Credentials");
                return;
            }

        Match m;
        if (method == "GET" && path == "/drive/v3/about")
            await Write(ctx, 200, new JsonObject { ["user"] = new JsonObject { ["emailAddress"] = user } });
        else if (method == "GET" && path == "/drive/v3/files")
        {
            List<DriveEntry> found;
            lock (_lock) found = Files.Where(Query(ctx.Request.Query["q"].ToString())).ToList();
            // All matching files come back in one response with no nextPageToken, so nothing is
            // split into pages here.
            await Write(ctx, 200, new JsonObject { ["files"] = new JsonArray(found.Select(x => (JsonNode)Json(x)).ToArray()) });
        }
        else if (method == "POST" && path == "/drive/v3/files")
        {
            var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!;
            var entry = Add(body["parents"]![0]!.GetValue<string>(), body["name"]!.GetValue<string>(), body["mimeType"]?.GetValue<string>() ?? "application/octet-stream");
            entry.Owner = user;
            await Write(ctx, 200, Json(entry));
        }
        else if ((m = Regex.Match(path, "^/(upload/)?drive/v3/files/([^/]+)(/export)?$")).Success)
        {
            DriveEntry entry;
            lock (_lock) entry = Files.FirstOrDefault(x => x.Id == m.Groups[2].Value);
            if (entry == null)
                await Error(ctx, 404, "File not found: " + m.Groups[2].Value);
            else if (method == "GET" && (m.Groups[3].Success || ctx.Request.Query["alt"] == "media"))
            {
                // Export and alt=media both return the stored bytes with the uploaded type. The
                // requested export mimeType is ignored, unlike Drive, which converts a Google
                // document to that type.
                ctx.Response.ContentType = entry.UploadedType;
                await ctx.Response.Body.WriteAsync(entry.Content);
            }
            else if (method == "GET")
                await Write(ctx, 200, Json(entry));
            else if (method == "DELETE")
            {
                lock (_lock) Files.Remove(entry);
                await Write(ctx, 204);
            }
            else if (method == "PATCH")
            {
                var (metadata, content, type) = await ReadUpload(ctx);
                lock (_lock)
                {
                    entry.Name = metadata?["name"]?.GetValue<string>() ?? entry.Name;
                    entry.MimeType = metadata?["mimeType"]?.GetValue<string>() ?? entry.MimeType;
                    if (content != null) (entry.Content, entry.UploadedType) = (content, type);
                    entry.Modified = DateTime.UtcNow;
                }
                await Write(ctx, 200, Json(entry));
            }
        }
        else if (method == "POST" && path == "/upload/drive/v3/files")
        {
            var (metadata, content, type) = await ReadUpload(ctx);
            var entry = Add(metadata!["parents"]![0]!.GetValue<string>(), metadata["name"]!.GetValue<string>(), metadata["mimeType"]?.GetValue<string>() ?? type, content);
            entry.UploadedType = type;
            entry.Owner = user;
            await Write(ctx, 200, Json(entry));
        }
        else
            await Error(ctx, 404, method + " " + path);
    }

    /// <summary>JSON metadata alone, or a multipart/related body of the metadata and the content.</summary>
    private static async Task<(JsonNode Metadata, byte[] Content, string ContentType)> ReadUpload(HttpContext ctx)
    {
        if (!MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out var type) || !type.MediaType.Equals("multipart/related", StringComparison.OrdinalIgnoreCase))
            return (JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()), null, null);

        var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(type.Boundary).Value!, ctx.Request.Body);
        var metadataPart = await reader.ReadNextSectionAsync();
        var metadata = JsonNode.Parse(await new StreamReader(metadataPart!.Body).ReadToEndAsync());
        var contentPart = await reader.ReadNextSectionAsync();
        using var content = new MemoryStream();
        await contentPart!.Body.CopyToAsync(content);
        return (metadata, content.ToArray(), contentPart.ContentType);
    }

    /// <summary>The clauses of a Drive query joined by "and": 'id' in parents, mimeType = / != 'x', name = 'x', trashed = false.</summary>
    private static Func<DriveEntry, bool> Query(string q)
    {
        var tests = new List<Func<DriveEntry, bool>>();
        // Only these clauses are recognised and every one of them must hold, so an "or" acts like
        // "and" and any other clause is skipped. Drive instead rejects a query it cannot parse.
        foreach (Match clause in Regex.Matches(q, @"'((?:[^'\\]|\\.)*)' in parents|(mimeType|name)\s*(!=|=)\s*'((?:[^'\\]|\\.)*)'|trashed\s*=\s*(true|false)"))
        {
            string Text(Group g) => Regex.Replace(g.Value, @"\\(.)", "$1");
            if (clause.Groups[1].Success)
            {
                var parent = Text(clause.Groups[1]);
                tests.Add(x => x.Parent == parent);
            }
            else if (clause.Groups[2].Success)
            {
                var (field, equal, value) = (clause.Groups[2].Value, clause.Groups[3].Value == "=", Text(clause.Groups[4]));
                tests.Add(x => ((field == "name" ? x.Name : x.MimeType) == value) == equal);
            }
            else if (clause.Groups[5].Value == "true")
                tests.Add(_ => false);
        }
        return x => tests.All(t => t(x));
    }

    /// <summary>Takes a JWT bearer grant; the token is issued to the assertion's subject (or issuer).</summary>
    private async Task Token(HttpContext ctx)
    {
        var form = await ctx.Request.ReadFormAsync();
        var parts = form["assertion"].ToString().Split('.');
        if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || parts.Length != 3)
        {
            await Write(ctx, 400, new JsonObject { ["error"] = "invalid_grant" });
            return;
        }
        // The assertion's signature is not verified: any three-part token with readable claims
        // gets a token, unlike Google, which checks it against the service account's key.
        var claims = JsonNode.Parse(WebEncoders.Base64UrlDecode(parts[1]))!;
        var user = claims["sub"]?.GetValue<string>() ?? claims["iss"]!.GetValue<string>();
        var token = Guid.NewGuid().ToString("N");
        lock (_lock)
        {
            // Tokens stay valid for the life of the server; the expires_in value is reported but
            // never enforced.
            _tokens[token] = user;
            SignedInAs.Add(user);
        }
        await Write(ctx, 200, new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
    }
}
