// Stand-in for the Pigment REST API: an ASP.NET Core host on 127.0.0.1 that answers the routes the
// Pigment plugin calls, from a model file: the account (users/UserManagement/AccountInfo), the
// workspace's applications and each application's lists, metrics, tables, views, scenarios and
// scenario settings, a list's items (FindDisplayData), a view's data (GetTableViewData: one pivot
// per requested dimension plus the scenarios, one line per combination, from the metric's values)
// and a metric cell write (SetCellValue, kept in memory). Every call needs the model's token as a
// bearer token or one of its users with Basic authentication.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PigmentApi;

public sealed class PigmentStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly JObject _model;
    private readonly object _lock = new();

    public Uri BaseAddress { get; private set; }

    /// <summary>Every call received, method and path in order.</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    private PigmentStandIn(WebApplication app, JObject model)
    {
        _app = app;
        _model = model;
    }

    /// <summary>Starts the server on 127.0.0.1 at the given port (0 = a free port).</summary>
    public static async Task<PigmentStandIn> StartAsync(string modelPath, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new PigmentStandIn(app, JObject.Parse(File.ReadAllText(modelPath)));
        app.Map("/{**rest}", server.Handle);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        server.BaseAddress = new Uri(address.TrimEnd('/') + "/");
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>The metric's value at the given members (any order), or null.</summary>
    public double? Value(string applicationId, string metricId, params string[] members)
    {
        lock (_lock)
            return Find(Values(App(applicationId), metricId), Key(members))?.Value.Value<double?>();
    }

    private async Task Handle(HttpContext ctx)
    {
        Calls.Enqueue(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString);
        var parts = ctx.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            await Write(ctx, 200, new JObject());
            return;
        }
        if (!Authenticated(ctx.Request))
        {
            await Write(ctx, 401, new JObject { ["message"] = "Unauthorized" });
            return;
        }
        var body = ctx.Request.Method == "POST" ? await new StreamReader(ctx.Request.Body).ReadToEndAsync() : null;
        JToken result;
        lock (_lock) result = Route(parts, body);
        await Write(ctx, result == null ? 404 : 200, result ?? new JObject { ["message"] = "Not found" });
    }

    private JToken Route(string[] p, string body)
    {
        switch (p)
        {
            case ["users", "UserManagement", "AccountInfo"]:
                return _model["account"];
            case ["api", "workspace", var ws, "applications"] when ws == (string)_model["account"]["workspaceId"]:
                return new JArray(_model["applications"].Select(a => new JObject { ["id"] = a["id"], ["friendlyName"] = a["friendlyName"], ["organizationId"] = ws }));
            case ["api", "application", var appId, var kind] when App(appId) is { } app:
                return kind switch
                {
                    "lists" => new JArray(app["lists"].Select(l => new JObject { ["id"] = l["id"], ["friendlyName"] = l["friendlyName"], ["isDimension"] = l["isDimension"], ["applicationId"] = appId })),
                    "scenarioSettings" => new JObject { ["applicationId"] = appId, ["isEnabled"] = true },
                    _ => app[kind]
                };
            case ["api", "list", var listId, "FindDisplayData"]:
                var list = _model["applications"].SelectMany(a => a["lists"]).FirstOrDefault(l => (string)l["id"] == listId);
                return list == null ? null : new JObject
                {
                    ["data"] = new JArray(((JObject)list["items"]).Properties().Select(i => new JObject
                    {
                        ["modalityId"] = i.Name, ["values"] = new JArray(new JObject { ["stringValue"] = i.Value })
                    }))
                };
            case ["api", "workspace", var appId, "view", "GetTableViewData", _] when App(appId) is { } app:
                return ViewData(app, JObject.Parse(body));
            case ["api", "workspace", var appId, "metric", var metricId, "SetCellValue"] when Values(App(appId), metricId) is { } values:
                var write = JObject.Parse(body);
                var key = Key(((JObject)write["coordinates"]).Properties().Select(x => (string)x.Value));
                if (Find(values, key) is { } cell) cell.Value = write["value"]; else values[key] = write["value"];
                return new JObject { ["status"] = "Saved" };
        }
        return null;
    }

    /// <summary>
    /// The data of a view: pivot 0..n-1 are the requested dimensions, pivot n the scenarios; each
    /// line holds one member index per pivot and the metric's value (Empty where it has none).
    /// </summary>
    private JObject ViewData(JToken app, JObject request)
    {
        var metricId = (string)request["pageValueFieldId"];
        var values = Values(app, metricId) ?? new JObject();
        var dimensions = ((JObject)request["pageModalityIds"]).Properties().ToList();
        var scenarios = request["selectedScenarios"].Select(s => (string)s["modalityId"]).ToList();
        var modalities = dimensions.Select(d => d.Value.Values<string>().ToList()).Append(scenarios).ToList();

        IEnumerable<List<int>> combinations = new[] { new List<int>() };
        foreach (var axis in modalities)
            combinations = combinations.SelectMany(c => Enumerable.Range(0, axis.Count).Select(i => c.Append(i).ToList())).ToList();

        var lines = new JArray(combinations.Select(c =>
        {
            var value = Find(values, Key(c.Select((i, axis) => modalities[axis][i])))?.Value;
            return new JObject
            {
                ["pivots"] = new JArray(c),
                ["values"] = new JArray(value == null ? new JObject { ["type"] = "Empty" } : new JObject { ["type"] = "Decimal", ["decimalValue"] = value }),
                ["layers"] = new JArray("value")
            };
        }));
        var pivotColumns = new JArray(dimensions.Select(d => new JObject { ["pivotFieldId"] = "pivot-" + d.Name, ["kind"] = "Dimension", ["targetDimensionId"] = d.Name, ["orderedModalities"] = new JArray() }))
        {
            new JObject { ["pivotFieldId"] = "pivot-scenario", ["kind"] = "VirtualDimension", ["orderedModalities"] = new JArray() }
        };
        return new JObject
        {
            ["modalityIdsByDimensionId"] = new JObject(dimensions.Select(d => new JProperty(d.Name, d.Value))),
            ["scenarioModalityIds"] = new JArray(scenarios),
            ["pivotColumns"] = pivotColumns,
            ["valueColumns"] = new JArray(new JObject
            {
                ["sourceId"] = metricId, ["valueFieldId"] = metricId, ["valueType"] = "Decimal",
                ["partitionedFormulaId"] = new JObject { ["pivotFieldId"] = "pivot-scenario", ["valueByModalityId"] = new JObject { [scenarios.FirstOrDefault() ?? ""] = metricId }, ["isPartitioned"] = false }
            }),
            ["projections"] = new JArray(new JObject
            {
                ["pivotReferences"] = new JArray(Enumerable.Range(0, modalities.Count).Select(i => new JObject { ["index"] = i })),
                ["valueReferences"] = new JArray(new JObject { ["index"] = 0, ["status"] = "Ok" }),
                ["valueLayerIndices"] = new JArray(0),
                ["lines"] = lines
            })
        };
    }

    private JToken App(string id) => _model["applications"].FirstOrDefault(a => (string)a["id"] == id);

    private static JObject Values(JToken app, string metricId) => app?["values"]?[metricId] as JObject;

    /// <summary>The model's keys list the members in any order.</summary>
    private static JProperty Find(JObject values, string key) => values?.Properties().FirstOrDefault(p => Key(p.Name.Split('|')) == key);

    private static string Key(IEnumerable<string> members) => string.Join("|", members.OrderBy(m => m, StringComparer.Ordinal));

    private bool Authenticated(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (header == "Bearer " + _model["token"]) return true;
        if (!header.StartsWith("Basic ")) return false;
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
        return pair.Length == 2 && (string)_model["users"]?[pair[0]] == pair[1];
    }

    private static async Task Write(HttpContext ctx, int status, JToken body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToString(Formatting.None));
    }
}
