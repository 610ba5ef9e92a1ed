// Stand-in for an Oracle EPM Cloud (Planning) server: an ASP.NET Core host on 127.0.0.1 over HTTPS
// (a self-signed certificate for 127.0.0.1, made at start) that answers the routes the Oracle
// plugin calls, from a model file: "/" (reachable), /HyperionPlanning/rest/ (needs Basic
// authentication against the model's users), the application list, an application's dimensions
// (/aif/rest/V1/applications/{app}), a dimension's member tree, and exportdataslice, which returns
// the model's value for each row and column of the grid (members of the point of view, row and
// column together; a missing intersection is null).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OracleEpm;

public class Model
{
    public Dictionary<string, string> Users { get; set; } = new();
    public List<ApplicationDef> Applications { get; set; } = new();
    public static Model Load(string path) => JsonConvert.DeserializeObject<Model>(File.ReadAllText(path));
}

public class ApplicationDef
{
    public string Name { get; set; }
    public List<string> Cubes { get; set; } = new();
    public List<DimensionDef> Dimensions { get; set; } = new();
    /// <summary>Per cube, values keyed by the intersection's member names joined by '|'.</summary>
    public Dictionary<string, Dictionary<string, double>> Data { get; set; } = new();
}

public class DimensionDef { public string Name { get; set; } public List<MemberDef> Members { get; set; } = new(); }
public class MemberDef { public string Name { get; set; } public string Alias { get; set; } public List<MemberDef> Children { get; set; } = new(); }

public sealed class OracleEpmStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Model _model;

    /// <summary>Every call received, method and path in order.</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    /// <summary>host:port, the form the plugin's Host setting takes.</summary>
    public string Host { get; private set; }
    public X509Certificate2 Certificate { get; }

    private OracleEpmStandIn(WebApplication app, Model model, X509Certificate2 certificate)
    {
        _app = app;
        _model = model;
        Certificate = certificate;
    }

    /// <summary>Starts the server on 127.0.0.1 at the given port (0 = a free port).</summary>
    public static async Task<OracleEpmStandIn> StartAsync(string modelPath, int port = 0)
    {
        var certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certificate)));
        var app = builder.Build();
        var server = new OracleEpmStandIn(app, Model.Load(modelPath), certificate);
        app.Map("/{**rest}", server.Handle);
        await app.StartAsync();
        var address = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses.First());
        server.Host = $"127.0.0.1:{address.Port}";
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    private async Task Handle(HttpContext ctx)
    {
        Calls.Enqueue(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString);
        var path = ctx.Request.Path.Value.TrimEnd('/');
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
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
        // /HyperionPlanning/rest
        if (parts.Length == 2 && parts[0] == "HyperionPlanning")
        {
            await Write(ctx, 200, new JObject { ["items"] = new JArray() });
            return;
        }
        if (path == "/HyperionPlanning/rest/v3/applications")
        {
            await Write(ctx, 200, new JObject { ["items"] = new JArray(_model.Applications.Select(a => new JObject { ["name"] = a.Name, ["type"] = "HP" })) });
            return;
        }
        // Checks only the first segment and the length and takes the application from the last
        // segment. Any five-segment path that starts with "aif" and names a known application gets
        // the dimension list, not just /aif/rest/V1/applications/{app}.
        if (parts.Length == 5 && parts[0] == "aif" && App(parts[4]) is { } aifApp)
        {
            await Write(ctx, 200, new JObject
            {
                ["applicationName"] = aifApp.Name,
                ["appDimensions"] = new JArray(aifApp.Dimensions.Select(d => new JObject { ["dimensionName"] = d.Name }))
            });
            return;
        }
        // /HyperionPlanning/rest/v3/applications/{app}/dimensions/{dim}/members/{dim}
        if (parts.Length == 9 && parts[5] == "dimensions" && App(parts[4]) is { } dimApp
            && dimApp.Dimensions.FirstOrDefault(d => Same(d.Name, parts[6])) is { } dimension)
        {
            await Write(ctx, 200, new JObject
            {
                ["name"] = dimension.Name, ["dimName"] = dimension.Name, ["usedIn"] = new JArray(dimApp.Cubes),
                ["children"] = new JArray(dimension.Members.Select(m => Member(m, dimApp.Cubes)))
            });
            return;
        }
        // /HyperionPlanning/rest/v3/applications/{app}/plantypes/{cube}/exportdataslice
        if (parts.Length == 8 && parts[7] == "exportdataslice" && ctx.Request.Method == "POST" && App(parts[4]) is { } dataApp)
        {
            var body = JObject.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            await Write(ctx, 200, ExportDataSlice(dataApp, parts[6], body));
            return;
        }
        await Write(ctx, 404, new JObject { ["message"] = "Not found: " + path });
    }

    private JObject ExportDataSlice(ApplicationDef app, string cube, JObject body)
    {
        var grid = body["gridDefinition"];
        var values = app.Data.FirstOrDefault(d => Same(d.Key, cube)).Value ?? new Dictionary<string, double>();
        List<string> Members(JToken axis) => axis?["members"]?.SelectMany(m => m.Values<string>()).ToList() ?? new List<string>();
        var pov = Members(grid["pov"]);
        var columns = grid["columns"].Select(Members).ToList();
        var rows = new JArray();
        foreach (var row in grid["rows"])
        {
            var rowMembers = Members(row);
            var data = columns.Select(col =>
            {
                var key = Key(pov.Concat(rowMembers).Concat(col));
                var hit = values.FirstOrDefault(v => Key(v.Key.Split('|')) == key);
                return hit.Key == null ? JValue.CreateNull() : new JValue(hit.Value);
            });
            rows.Add(new JObject { ["headers"] = new JArray(rowMembers), ["data"] = new JArray(data) });
        }
        return new JObject { ["pov"] = new JArray(pov), ["columns"] = new JArray(columns.Select(c => new JArray(c))), ["rows"] = rows };
    }

    private static string Key(IEnumerable<string> members) =>
        string.Join("|", members.Select(m => m.ToLowerInvariant()).OrderBy(m => m, StringComparer.Ordinal));

    private static JObject Member(MemberDef m, List<string> cubes) => new()
    {
        ["name"] = m.Name, ["alias"] = m.Alias, ["usedIn"] = new JArray(cubes),
        ["children"] = new JArray(m.Children.Select(c => Member(c, cubes)))
    };

    private ApplicationDef App(string name) => _model.Applications.FirstOrDefault(a => Same(a.Name, name));

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private bool Authenticated(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ")) return false;
        var pair = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
        return pair.Length == 2 && _model.Users.TryGetValue(pair[0], out var password) && password == pair[1];
    }

    private static async Task Write(HttpContext ctx, int status, JObject body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(body.ToString(Formatting.None));
    }
}
