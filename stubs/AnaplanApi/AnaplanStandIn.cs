// Stand-in for the Anaplan service as the add-in API of 011 calls it: an ASP.NET Core host on
// 127.0.0.1 that serves, from a model file, the login (POST /token/authenticate with Basic
// authentication; answers a token and the customer id), the user, the feature flags
// (/a/feature-access-control-service/{customer}/features/{flag}/), and under /extensions/0/3/ the
// workspaces (each on this server's own data center), models, modules, module refresh, dimensions,
// members and line items (paged by limit and offset), module queries (axes in page, row, column
// order; cells counted row by row, the column fastest) with their status and paged result, and
// mutations whose values it keeps. A cell is keyed by the set of its member ids, line item
// included.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace AnaplanApi;

public sealed class AnaplanStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly JObject _model;
    /// <summary>
    /// Tokens here never expire and are never checked against time, unlike Anaplan's, which lapse
    /// after a fixed period and must be refreshed.
    /// </summary>
    private readonly ConcurrentDictionary<string, JObject> _tokens = new();
    private readonly ConcurrentDictionary<string, JToken> _values = new();
    private readonly ConcurrentDictionary<string, JArray> _queries = new();

    /// <summary>Every call received, method and path in order.</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    /// <summary>The server's address, e.g. http://127.0.0.1:5123, with no trailing slash.</summary>
    public string BaseAddress { get; private set; }

    /// <summary>The login address to set as the connection's auth endpoint.</summary>
    public string AuthEndpoint => BaseAddress + "/token/authenticate";

    private AnaplanStandIn(WebApplication app, JObject model)
    {
        _app = app;
        _model = model;
        foreach (var module in model.SelectTokens("workspaces[*].models[*].modules[*]"))
            foreach (var cell in module["cells"] ?? new JArray())
                _values[CellKey((long)module["id"], cell["members"].Values<long>())] = cell["value"];
    }

    /// <summary>Starts the server on 127.0.0.1 at the given port (0 = a free port).</summary>
    public static async Task<AnaplanStandIn> StartAsync(string modelPath, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new AnaplanStandIn(app, JObject.Parse(File.ReadAllText(modelPath)));
        app.Run(server.Handle);
        await app.StartAsync();
        server.BaseAddress = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/');
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static string CellKey(long moduleId, IEnumerable<long> members) => moduleId + ":" + string.Join("|", members.OrderBy(x => x));

    private async Task Handle(HttpContext ctx)
    {
        Calls.Enqueue(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString);
        var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        var path = ctx.Request.Path.Value.TrimEnd('/');
        var auth = ctx.Request.Headers.Authorization.ToString();
        JToken result;
        if (path == "/token/authenticate")
        {
            var login = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2) : [];
            var user = _model["users"].FirstOrDefault(u => login.Length == 2 && (string)u["name"] == login[0] && (string)u["password"] == login[1]);
            if (user == null) { ctx.Response.StatusCode = 401; return; }
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = (JObject)user;
            result = new JObject { ["token"] = token, ["customerId"] = user["customerId"] };
        }
        else if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth[7..], out var user))
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        else
        {
            result = Route(path.Split('/', StringSplitOptions.RemoveEmptyEntries), ctx.Request, body, user, "http://" + ctx.Request.Host);
        }
        if (result == null) { ctx.Response.StatusCode = 404; return; }
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(result.ToString());
    }

    private JToken Route(string[] p, HttpRequest request, string body, JObject user, string dataCenter)
    {
        if (p.Length == 5 && p[0] == "a" && p[1] == "feature-access-control-service" && p[2] == (string)user["customerId"] && p[3] == "features")
        {
            var flag = _model["features"]?[p[4]];
            return flag == null ? null : new JObject { ["name"] = p[4], ["value"] = flag };
        }
        if (p.Length < 4 || p[0] != "extensions" || p[1] != "0" || p[2] != "3") return null;
        p = p[3..];
        int limit = int.TryParse(request.Query["limit"], out var l) && l > 0 ? l : int.MaxValue;
        int offset = int.TryParse(request.Query["offset"], out var o) ? o : 0;
        JArray Page(IEnumerable<JToken> items) => new(items.Skip(offset).Take(limit));

        if (p is ["user"]) return new JObject { ["id"] = user["customerId"], ["email"] = user["name"] };

        JObject Workspace(JToken w) => new() { ["id"] = w["id"], ["name"] = w["name"], ["dataCenter"] = new JObject { ["name"] = dataCenter } };
        if (p is ["workspaces"]) return new JObject { ["workspaces"] = new JArray(_model["workspaces"].Select(Workspace)) };
        if (p[0] != "workspaces" || p.Length > 2 && p[2] != "models" || p.Length > 4 && p[4] != "modules") return null;
        var ws = Find(_model["workspaces"], p, 1);
        if (ws == null) return null;
        if (p.Length == 2) return Workspace(ws);
        if (p.Length == 3 && p[2] == "models") return new JObject { ["models"] = new JArray(ws["models"].Select(Brief)) };
        var model = Find(ws["models"], p, 3);
        if (model == null) return null;
        if (p.Length == 5 && p[4] == "modules") return new JObject { ["modules"] = new JArray(model["modules"].Select(Brief)) };
        var module = Find(model["modules"], p, 5);
        if (module == null) return null;
        long moduleId = (long)module["id"];
        switch (p[6..])
        {
            case []: return Brief(module);
            case ["refresh"]: return new JObject { ["statusCode"] = "Complete" };
            case ["dimensions"]: return new JObject { ["dimensions"] = new JArray(module["dimensions"].Select(Brief)) };
            case ["dimensions", var d]: return Brief(Find(module["dimensions"], d));
            case ["dimensions", var d, "members"]: return new JObject { ["members"] = Page(Find(module["dimensions"], d)?["members"] ?? new JArray()) };
            case ["lineitems"]: return new JObject { ["lineItems"] = Page(module["lineItems"]) };
            case ["query"]:
                var id = Guid.NewGuid().ToString("N");
                _queries[id] = Query(moduleId, JObject.Parse(body));
                return new JObject { ["queryId"] = id };
            case ["query", var q, "status"]: return _queries.ContainsKey(q) ? new JObject { ["statusCode"] = 0 } : null;
            case ["query", var q, "result", "paged"]: return _queries.TryGetValue(q, out var cells) ? new JObject { ["items"] = Page(cells) } : null;
            case ["mutation", "paged"]:
                foreach (var change in JObject.Parse(body)["changes"])
                    _values[CellKey(moduleId, change["members"].Values<long>())] = change["value"];
                return new JObject { ["mutationId"] = Guid.NewGuid().ToString("N") };
            case ["mutation", _, "status"]: return new JObject { ["statusCode"] = 0 };
        }
        return null;
    }

    /// <summary>The cells of the row and column combinations, under the first member of each page dimension.</summary>
    private JArray Query(long moduleId, JObject request)
    {
        var axes = request["axes"].Select(a => a["memberTuples"].Select(t => t.Values<long>().ToList()).ToList()).ToList();
        var page = axes[0].Select(m => m.First()).ToList();
        var rows = Combinations(axes[1]);
        var cols = Combinations(axes[2]);
        var cells = new JArray();
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < cols.Count; c++)
                cells.Add(new JObject
                {
                    ["index"] = r * cols.Count + c,
                    ["value"] = _values.TryGetValue(CellKey(moduleId, page.Concat(rows[r]).Concat(cols[c])), out var v) ? v : JValue.CreateNull()
                });
        return cells;
    }

    private static List<List<long>> Combinations(List<List<long>> lists) =>
        lists.Aggregate(new List<List<long>> { new() }, (acc, list) => acc.SelectMany(a => list.Select(x => a.Append(x).ToList())).ToList());

    private static JToken Find(JToken items, string[] p, int index) => p.Length > index ? Find(items, p[index]) : null;

    private static JToken Find(JToken items, string id) => items?.FirstOrDefault(x => string.Equals((string)x["id"], id, StringComparison.OrdinalIgnoreCase));

    private static JObject Brief(JToken item) => item == null ? null : new JObject { ["id"] = item["id"], ["name"] = item["name"], ["label"] = item["label"] };
}
