// Stand-in for Slack's web API: an ASP.NET Core host on 127.0.0.1 that answers the methods the
// Slack distributor (014) calls, under /api/: auth.test, chat.postMessage and the file upload
// flow (files.getUploadURLExternal, a POST of the bytes to the upload_url it gives, then
// files.completeUploadExternal); files.upload, retired by Slack in 2025, is refused. A call must
// carry "Authorization: Bearer <token>" with the token the stand-in was started with; answers are
// Slack's shape, {"ok":true} or {"ok":false,"error":"..."}. Messages and uploaded files are kept
// in memory for the run.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Slack;

public sealed class SlackStandIn : IAsyncDisposable
{
    /// <summary>A message or a file posted to a channel.</summary>
    public record Post(string Channel, string Text, string FileName, byte[] Content);

    private readonly WebApplication _app;
    private readonly string _token;

    /// <summary>The API address to give the distributor, ending in /api/.</summary>
    public Uri BaseAddress { get; private set; }

    public ConcurrentQueue<Post> Posts { get; } = new();

    /// <summary>Files asked for by getUploadURLExternal: name, then the bytes posted to their URL.</summary>
    private readonly ConcurrentDictionary<string, (string Name, byte[] Content)> _uploads = new();

    private SlackStandIn(WebApplication app, string token)
    {
        _app = app;
        _token = token;
    }

    /// <summary>Starts the stand-in on 127.0.0.1 at the given port (0 = a free port).</summary>
    public static async Task<SlackStandIn> StartAsync(string token, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new SlackStandIn(app, token);
        app.MapPost("/api/{method}", server.Handle);
        app.MapPost("/upload/{id}", server.Upload);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address.TrimEnd('/') + "/api/");
        return server;
    }

    private async Task<IResult> Handle(string method, HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer "))
            return Error("not_authed");
        if (auth.Substring(7) != _token)
            return Error("invalid_auth");

        var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
        switch (method)
        {
            case "auth.test":
                return Results.Json(new { ok = true });
            case "chat.postMessage":
                if (string.IsNullOrEmpty(form?["channel"]))
                    return Error("channel_not_found");
                if (string.IsNullOrEmpty(form["text"]))
                    return Error("no_text");
                Posts.Enqueue(new Post(form["channel"]!, form["text"]!, null, null));
                return Results.Json(new { ok = true });
            case "files.upload":
                return Error("method_deprecated");
            case "files.getUploadURLExternal":
                if (string.IsNullOrEmpty(form?["filename"]) || !int.TryParse(form["length"], out _))
                    return Error("invalid_arguments");
                var id = "F" + _uploads.Count.ToString("D8");
                _uploads[id] = (form["filename"]!, null);
                return Results.Json(new { ok = true, upload_url = new Uri(BaseAddress, "../upload/" + id).ToString(), file_id = id });
            case "files.completeUploadExternal":
                var files = System.Text.Json.JsonDocument.Parse(form?["files"].ToString() is { Length: > 0 } f ? f : "[]").RootElement;
                if (files.GetArrayLength() == 0)
                    return Error("invalid_arguments");
                foreach (var item in files.EnumerateArray())
                {
                    if (!_uploads.TryGetValue(item.GetProperty("id").GetString()!, out var upload) || upload.Content == null)
                        return Error("file_not_found");
                    // Without channel_id the file stays private: nothing is posted.
                    if (!string.IsNullOrEmpty(form["channel_id"]))
                        Posts.Enqueue(new Post(form["channel_id"]!, form["initial_comment"]!, upload.Name, upload.Content));
                }
                return Results.Json(new { ok = true });
            default:
                return Error("unknown_method");
        }
    }

    /// <summary>The upload URL takes the file's bytes as the request body.</summary>
    private async Task<IResult> Upload(string id, HttpRequest request)
    {
        if (!_uploads.TryGetValue(id, out var upload))
            return Results.NotFound();
        using var ms = new MemoryStream();
        await request.Body.CopyToAsync(ms);
        _uploads[id] = (upload.Name, ms.ToArray());
        return Results.Text("OK - " + ms.Length);
    }

    private static IResult Error(string error) => Results.Json(new { ok = false, error });

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
