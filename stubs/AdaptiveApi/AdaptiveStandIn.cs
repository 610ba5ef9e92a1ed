// Stand-in for the planning service's XML API (Adaptive): an ASP.NET Core host on 127.0.0.1 that
// takes the <call method="..."> documents 010 posts and answers them from a model file. A call
// passes when its credentials name a model user with that password (or token). The export methods
// answer with the model's section of that name; customReportValues computes each cell as the sum of
// the model's values under the requested elements (parents take their descendants); importCubeData,
// importStandardData and importConfigurableModelData keep the rows they are sent, which later reads
// and exportConfigurableModelData return. Time elements by complex type and attribute tiers are
// refused with an error message.
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AdaptiveApi;

public sealed class AdaptiveStandIn : IAsyncDisposable
{
    private static readonly Dictionary<string, string> ExportSections = new()
    {
        ["exportAccounts"] = "accounts", ["exportActiveCurrencies"] = "currencies", ["exportDimensions"] = "dimensions",
        ["exportAttributes"] = "attributes", ["exportLevels"] = "levels", ["exportTime"] = "time", ["exportVersions"] = "versions",
        ["exportSheets"] = "sheets", ["exportLocales"] = "locales", ["exportRoles"] = "roles", ["exportUsers"] = "users",
        ["exportInstances"] = "instances",
    };

    private readonly WebApplication _app;
    private readonly XElement _model;
    private readonly object _lock = new();
    private readonly Dictionary<string, Dictionary<int, int>> _parents = new();

    public Uri BaseAddress { get; private set; }

    /// <summary>Every call received, method names in order.</summary>
    public List<string> Calls { get; } = new();

    private AdaptiveStandIn(WebApplication app, XElement model)
    {
        _app = app;
        _model = model;
        AddParents("acct", model.Element("accounts"), "account");
        AddParents("lvl", model.Element("levels"), "level");
        AddParents("time", model.Element("time"), "period");
        foreach (var dimension in model.Element("dimensions")?.Elements("dimension") ?? [])
            AddParents("dim" + (string)dimension.Attribute("id"), dimension, "dimensionValue");
    }

    /// <summary>Starts the server on 127.0.0.1 at the given port (0 = a free port).</summary>
    public static async Task<AdaptiveStandIn> StartAsync(string modelPath, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var server = new AdaptiveStandIn(app, XElement.Load(modelPath));
        app.MapPost("/api/{version}", server.Handle);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        server.BaseAddress = new Uri(address.TrimEnd('/') + "/api/");
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void AddParents(string key, XElement root, string name)
    {
        var map = _parents[key] = new Dictionary<int, int>();
        if (root == null) return;
        foreach (var element in root.Descendants(name))
            if (element.Parent?.Name == name)
                map[(int)element.Attribute("id")] = (int)element.Parent.Attribute("id");
    }

    private async Task Handle(HttpContext ctx)
    {
        var call = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
        var method = (string)call.Attribute("method");
        XElement response;
        lock (_lock)
        {
            Calls.Add(method);
            try
            {
                response = Authenticate(call.Element("credentials")) ? Answer(method, call) : Error("Invalid login or password.");
            }
            catch (Exception ex)
            {
                response = Error(ex.Message);
            }
        }
        ctx.Response.ContentType = "text/xml";
        await ctx.Response.WriteAsync(response.ToString(SaveOptions.DisableFormatting));
    }

    private bool Authenticate(XElement credentials)
    {
        var login = (string)credentials?.Attribute("login");
        var password = (string)credentials?.Attribute("password");
        var token = (string)credentials?.Attribute("token");
        return _model.Element("users")?.Elements("user").Any(u => (string)u.Attribute("login") == login &&
            ((password != null && (string)u.Attribute("password") == password) || (token != null && (string)u.Attribute("token") == token))) == true;
    }

    private static XElement Success(params object[] output) => new("response", new XAttribute("success", "true"), new XElement("output", output));

    private static XElement Error(string message) =>
        new("response", new XAttribute("success", "false"), new XElement("messages", new XElement("message", new XAttribute("type", "ERROR"), message)));

    private XElement Answer(string method, XElement call)
    {
        // Any options in the call are ignored, so each export method returns the whole model
        // section (or an empty one when the model has none), whereas Adaptive's export calls can
        // take options that narrow what comes back.
        if (ExportSections.TryGetValue(method, out var section))
            return Success(new XElement(_model.Element(section) ?? new XElement(section)));
        return method switch
        {
            "customReportValues" => Success(Report(call.Element("report"))),
            "importStandardData" => Import(call, null),
            "importCubeData" => Import(call, (string)call.Element("sheet")?.Attribute("name")),
            "importConfigurableModelData" => ImportModelRows(call),
            "exportConfigurableModelData" => ExportModelRows(call),
            _ => Error($"Unknown method '{method}'."),
        };
    }

    // ---------------------------------------------------------------- reports

    private record Member(string Type, string EntityId, List<int> Ids, List<XElement> Els)
    {
        public string Key => Type == "dim" ? "dim" + EntityId : Type;
    }

    private XElement Report(XElement report)
    {
        List<List<Member>> Axis(string type) =>
            report.Elements("axis").Where(a => (string)a.Attribute("type") == type).Elements("segment").SelectMany(Segment).ToList();
        var cols = Axis("X");
        var rows = Axis("Y");
        var filters = Axis("FILTER").FirstOrDefault() ?? new List<Member>();

        var result = new XElement("report");
        if (filters.Count > 0) result.Add(new XElement("filters", Coords(filters)));
        result.Add(new XElement("cols", cols.Select((c, i) => new XElement("col", new XAttribute("id", i + 1), Coords(c)))));
        result.Add(new XElement("rows", rows.Select(r => new XElement("row", Coords(r), cols.Select((c, i) =>
        {
            var value = Value(r.Concat(c).Concat(filters).ToList());
            return value == null
                ? new XElement("cell", new XAttribute("col", i + 1), new XAttribute("blank", "true"))
                : new XElement("cell", new XAttribute("col", i + 1), new XAttribute("value", value.Value.ToString(CultureInfo.InvariantCulture)));
        })))));
        return result;
    }

    /// <summary>A segment gives one line for each combination of its tiers' elements.</summary>
    private static IEnumerable<List<Member>> Segment(XElement segment)
    {
        IEnumerable<List<Member>> lines = [new List<Member>()];
        foreach (var tier in segment.Elements("tier"))
        {
            var type = (string)tier.Attribute("type");
            if (type is not ("acct" or "lvl" or "time" or "ver" or "dim" or "cur"))
                throw new Exception($"Tier type '{type}' is not supported.");
            var members = tier.Elements().Select(e =>
            {
                var els = e.Name == "rollup" ? e.Elements("el").ToList() : [e];
                if (els.Any(x => x.Attribute("id") == null))
                    throw new Exception("Time elements by complex type are not supported.");
                return new Member(type, (string)tier.Attribute("entity-id"), els.Select(x => (int)x.Attribute("id")).ToList(), els);
            }).ToList();
            lines = lines.SelectMany(line => members.Select(m => line.Append(m).ToList())).ToList();
        }
        return lines;
    }

    private static XElement Coords(List<Member> members) => new("coords", members.Select(m => new XElement("coord",
        new XAttribute("type", m.Type), m.EntityId == null ? null : new XAttribute("entity-id", m.EntityId),
        m.Els.Select(e => new XElement(e)))));

    /// <summary>
    /// The sum of the values that lie under every member, or null when none does. A value lies
    /// under a member when its element for that dimension is one of the member's elements or a
    /// descendant of one; currency members are not dimensions of a value.
    /// </summary>
    private decimal? Value(List<Member> members)
    {
        decimal? sum = null;
        foreach (var value in _model.Element("values")?.Elements("value") ?? [])
        {
            if (members.Where(m => m.Type != "cur").All(m => Under(m, (string)value.Attribute(m.Key))))
                sum = (sum ?? 0) + decimal.Parse((string)value.Attribute("v"), CultureInfo.InvariantCulture);
        }
        return sum;
    }

    private bool Under(Member member, string valueId)
    {
        if (valueId == null) return false;
        _parents.TryGetValue(member.Key, out var parents);
        for (int? id = int.Parse(valueId); id != null; id = parents != null && parents.TryGetValue(id.Value, out var p) ? p : null)
            if (member.Ids.Contains(id.Value)) return true;
        return false;
    }

    // ---------------------------------------------------------------- imports

    /// <summary>
    /// Rows of "Account|Level|[Split Label|]dimensions...|period" with the value in the period's
    /// column: each row replaces the model's value for its cell. A row naming an unknown member is
    /// answered with a message that gives its row.
    /// </summary>
    private XElement Import(XElement call, string sheet)
    {
        var version = Find("versions", "version", "name", (string)call.Element("version")?.Attribute("name"))
            ?? throw new Exception("Unknown version.");
        var header = ((string)call.Element("rowData")?.Element("header") ?? "").Split('|');
        var messages = new List<XElement>();
        var rows = call.Element("rowData")?.Element("rows")?.Elements("row").Select(x => x.Value).ToList() ?? new();
        for (var r = 0; r < rows.Count; r++)
        {
            var cells = rows[r].Split('|');
            try
            {
                var keys = new Dictionary<string, string>
                {
                    ["ver"] = version,
                    ["acct"] = Find("accounts", "account", "code", cells[0]) ?? throw new Exception($"Unknown account '{cells[0]}'"),
                    ["lvl"] = Find("levels", "level", "name", cells[1]) ?? throw new Exception($"Unknown level '{cells[1]}'"),
                    ["time"] = Find("time", "period", "code", header[^1]) ?? throw new Exception($"Unknown period '{header[^1]}'"),
                };
                for (var c = sheet == null ? 3 : 2; c < header.Length - 1; c++)
                {
                    var dimension = _model.Element("dimensions")?.Elements("dimension").FirstOrDefault(d => (string)d.Attribute("name") == header[c])
                        ?? throw new Exception($"Unknown dimension '{header[c]}'");
                    keys["dim" + (string)dimension.Attribute("id")] = (string)dimension.Descendants("dimensionValue").FirstOrDefault(v => (string)v.Attribute("name") == cells[c])?.Attribute("id")
                        ?? throw new Exception($"Unknown dimension value '{cells[c]}'");
                }
                var values = _model.Element("values") ?? AddElement(_model, "values");
                values.Elements("value").Where(v => keys.All(k => (string)v.Attribute(k.Key) == k.Value) && v.Attributes().Count() == keys.Count + 1).Remove();
                values.Add(new XElement("value", keys.Select(k => new XAttribute(k.Key, k.Value)), new XAttribute("v", decimal.Parse(cells[^1], CultureInfo.InvariantCulture))));
            }
            catch (Exception ex)
            {
                messages.Add(new XElement("message", new XAttribute("type", "ERROR"), $"Error on row {r} {ex.Message}"));
            }
        }
        return new XElement("response", new XAttribute("success", "true"), messages.Count > 0 ? new XElement("messages", messages) : null);
    }

    /// <summary>Rows of a modeled sheet, kept by sheet with the header they came with; a row with the
    /// same import key replaces the earlier one.</summary>
    private XElement ImportModelRows(XElement call)
    {
        var name = (string)call.Element("sheet")?.Attribute("name");
        var sheets = _model.Element("modeledSheets") ?? AddElement(_model, "modeledSheets");
        var sheet = sheets.Elements("sheet").FirstOrDefault(s => (string)s.Attribute("name") == name) ?? AddElement(sheets, "sheet", new XAttribute("name", name));
        var header = (string)call.Element("rowData")?.Element("header");
        sheet.SetAttributeValue("header", header);
        var keyIndex = Array.IndexOf(header.Split('|'), (string)call.Element("importDataOptions")?.Attribute("importKey"));
        foreach (var row in call.Element("rowData")?.Elements("rows").Select(x => (string)x.Element("row")) ?? [])
        {
            if (keyIndex >= 0)
                sheet.Elements("row").Where(x => x.Value.Split('|')[keyIndex] == row.Split('|')[keyIndex]).Remove();
            sheet.Add(new XElement("row", row));
        }
        return new XElement("response", new XAttribute("success", "true"));
    }

    private XElement ExportModelRows(XElement call)
    {
        var name = (string)call.Element("modeled-sheet")?.Attribute("name");
        var sheet = _model.Element("modeledSheets")?.Elements("sheet").FirstOrDefault(s => (string)s.Attribute("name") == name)
            ?? throw new Exception($"Unknown modeled sheet '{name}'.");
        var csv = new StringBuilder();
        foreach (var line in new[] { (string)sheet.Attribute("header") }.Concat(sheet.Elements("row").Select(x => x.Value)))
            csv.AppendLine(string.Join(",", line.Split('|').Select(x => "\"" + x.Replace("\"", "\"\"") + "\"")));
        // Every export is answered in one piece as page 1 of 1 with job number 1, whereas Adaptive
        // can split a large export over several pages of one job.
        return Success(new XElement("data", new XAttribute("jobNumber", 1), new XAttribute("pageNumber", 1), new XAttribute("numberOfPages", 1), new XCData(csv.ToString())));
    }

    private string Find(string section, string name, string attribute, string value) =>
        (string)_model.Element(section)?.Descendants(name).FirstOrDefault(x => (string)x.Attribute(attribute) == value)?.Attribute("id");

    private static XElement AddElement(XElement parent, string name, params object[] content)
    {
        var element = new XElement(name, content);
        parent.Add(element);
        return element;
    }
}
