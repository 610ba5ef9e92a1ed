// Stand-in for a TM1 / Planning Analytics server: an ASP.NET Core host on 127.0.0.1 that answers
// the REST API v1 routes (/api/v1/...) that 022 and 023 call, computed from the model: Basic
// authentication against the model's users, cubes, dimensions, hierarchies with edges and levels
// (an element added, linked to a parent with its weight, or deleted with its edges and cells), subsets (public and session ones), MDX set expressions and cellsets (Tm1StandIn.Mdx.cs;
// consolidations are weighted sums), cell writes kept in memory (in change sets, and answered
// asynchronously when the client prefers), process and chore runs that write
// their cell, users with their types, application folders under Contents('Applications') with
// their documents' bytes, and the admin host's server list (Servers) naming this server.
// It refuses (400) an MDX or OData form that it does not know.
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TM1Server;

public sealed partial class Tm1StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Model _model;
    private readonly object _lock = new();
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Cellset> _cellsets = new();
    private readonly ConcurrentDictionary<string, string> _sessions = new();
    private readonly ConcurrentDictionary<string, int> _changeSets = new();
    private readonly ConcurrentDictionary<string, Result> _asyncResults = new();
    private readonly ConcurrentDictionary<string, (DimensionDef Dim, List<ElementDef> Elements)> _sessionSubsets = new();

    public Uri BaseAddress { get; private set; }
    public int Port => BaseAddress.Port;

    private Tm1StandIn(WebApplication app, Model model)
    {
        _app = app;
        _model = model;
        foreach (var c in model.Cells) _values[Key(c.Cube, c.Tuple)] = c.Value is long l ? (double)l : c.Value;
    }

    /// <summary>Starts the server on 127.0.0.1 at the given port (0 = a free port).</summary>
    public static async Task<Tm1StandIn> StartAsync(string modelPath, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new Tm1StandIn(app, Model.Load(modelPath));
        app.Map("/api/v1/{**rest}", server.Handle);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        server.BaseAddress = new Uri(address.TrimEnd('/') + "/api/v1/");
        return server;
    }

    /// <summary>Completes when the host is told to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static string Key(string cube, IEnumerable<string> tuple) => cube.Replace(" ", "") + "|" + string.Join("|", tuple.Select(t => t.Replace(" ", "")));

    // ---------------------------------------------------------------- request handling

    private async Task Handle(HttpContext ctx)
    {
        string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        Result result;
        try
        {
            if (ctx.Request.Path.Value == "/api/v1/Servers")
            {
                // The admin host's server list needs no login.
                result = Ok(new JObject { ["value"] = new JArray(new JObject
                {
                    ["Name"] = _model.ServerName, ["IPAddress"] = "127.0.0.1", ["IPv6Address"] = "::1", ["PortNumber"] = 0,
                    ["ClientMessagePortNumber"] = 0, ["HTTPPortNumber"] = Port, ["UsingSSL"] = false, ["AcceptingClients"] = true
                }) });
            }
            else if (!Authenticate(ctx))
            {
                ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"TM1\"";
                result = Error(401, "278", "Login failed.");
            }
            else if (ctx.Request.Method == "POST" && ctx.Request.Path.Value == "/api/v1/ActiveSession/tm1.Close")
            {
                // Logging out ends the session that the cookie names.
                if (ctx.Request.Cookies.TryGetValue("TM1SessionId", out var sid)) _sessions.TryRemove(sid, out _);
                result = NoContent();
            }
            else if (ctx.Request.Path.Value == "/api/v1/ActiveSession")
            {
                // The session with its user: the one just logged on, or the one the cookie names.
                var name = ctx.Items["user"] is UserDef logon ? logon.Name : _sessions[ctx.Request.Cookies["TM1SessionId"]];
                result = Ok(new JObject { ["ID"] = 1, ["Context"] = "", ["User"] = UserJson(_model.Users.First(u => Model.Same(u.Name, name))) });
            }
            else if (ctx.Request.Path.Value.StartsWith("/api/v1/_async("))
            {
                // The result of an asynchronous request, with its own status in AsyncResult.
                _asyncResults.TryRemove(Segments(ctx.Request.Path.Value.Substring("/api/v1/".Length))[0].Key, out result);
                result ??= Error(404, "278", "Asynchronous result not found.");
                ctx.Response.Headers["AsyncResult"] = result.Status.ToString();
            }
            else
            {
                var segments = Segments(ctx.Request.Path.Value.Substring("/api/v1/".Length));
                result = Route(ctx.Request.Method, segments, ctx.Request.Query, body);
                if (ctx.Request.Headers["Prefer"].ToString().Contains("respond-async"))
                {
                    // An asynchronous request runs at once; its result waits under a token until polled.
                    var token = Guid.NewGuid().ToString("N");
                    _asyncResults[token] = result;
                    ctx.Response.Headers.Location = $"/api/v1/_async('{token}')";
                    result = new Result(202, null);
                }
            }
        }
        catch (NotFound nf) { result = Error(404, "278", nf.Message); }
        catch (BadRequest br) { result = Error(400, "400", br.Message); }
        ctx.Response.StatusCode = result.Status;
        if (result.Body is string text)
        {
            ctx.Response.ContentType = result.ContentType ?? "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(text);
        }
        else if (result.Body is byte[] bytes)
        {
            ctx.Response.ContentType = result.ContentType;
            await ctx.Response.Body.WriteAsync(bytes);
        }
        else if (result.Body is JToken json)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(json.ToString(Newtonsoft.Json.Formatting.None));
        }
    }

    private bool Authenticate(HttpContext ctx)
    {
        if (ctx.Request.Cookies.TryGetValue("TM1SessionId", out var sid) && _sessions.ContainsKey(sid)) return true;
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        var pair = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':', 2);
        var user = _model.Users.FirstOrDefault(u => Model.Same(u.Name, pair[0]) && u.Password == (pair.Length > 1 ? pair[1] : ""));
        if (user == null) return false;
        var id = Guid.NewGuid().ToString("N");
        _sessions[id] = user.Name;
        ctx.Response.Cookies.Append("TM1SessionId", id);
        ctx.Items["user"] = user;
        return true;
    }

    public record Result(int Status, object Body, string ContentType = null);
    private sealed class NotFound(string message) : Exception(message);
    private sealed class BadRequest(string message) : Exception(message);

    private static Result Ok(JToken body) => new(200, body);
    private static Result Created(JToken body) => new(201, body);
    private static Result NoContent() => new(204, null);
    private static Result Text(string text) => new(200, text, "text/plain; charset=utf-8");
    private static Result Error(int status, string code, string message) =>
        new(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });

    /// <summary>A path segment: its name and the key between its parentheses, unquoted.</summary>
    public record Segment(string Name, string Key, Dictionary<string, string> Keys);

    private static readonly Regex SegmentRegex = new(@"^(?<name>[^(]+)(\((?<key>.*)\))?$");
    private static readonly Regex NamedKeyRegex = new(@"(?<k>\w+)='(?<v>(?:[^']|'')*)'");

    public static List<Segment> Segments(string path)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        foreach (char c in path)
        {
            if (c == '\'') quoted = !quoted;
            if (c == '/' && !quoted) { parts.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        if (current.Length > 0) parts.Add(current.ToString());
        return parts.Where(p => p.Length > 0).Select(p =>
        {
            var m = SegmentRegex.Match(p);
            var key = m.Groups["key"].Success ? m.Groups["key"].Value : null;
            var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (key != null)
                foreach (Match nk in NamedKeyRegex.Matches(key)) keys[nk.Groups["k"].Value] = nk.Groups["v"].Value.Replace("''", "'");
            if (key != null && key.StartsWith("'")) key = key.Substring(1, key.Length - 2).Replace("''", "'");
            return new Segment(m.Groups["name"].Value, key, keys);
        }).ToList();
    }
}
