// Stand-in for a TM1 / Planning Analytics server: the routes, each answered from the model.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace TM1Server;

public sealed partial class Tm1StandIn
{
    private Result Route(string method, List<Segment> s, IQueryCollection q, string body)
    {
        if (s.Count == 0) throw new NotFound("No resource.");
        switch (s[0].Name)
        {
            case "Server":
            case "Configuration":
                if (s.Count >= 2 && s[1].Name == "ProductVersion") return Text(_model.ProductVersion);
                return Ok(new JObject { ["Name"] = _model.ServerName, ["ProductVersion"] = _model.ProductVersion, ["SecurityMode"] = "Basic" });
            // A change set counts the cube writes made under its id until it is ended.
            case "BeginChangeSet" when method == "POST":
                var changeSet = Guid.NewGuid().ToString("N");
                _changeSets[changeSet] = 0;
                return Ok(new JObject { ["value"] = changeSet });
            case "EndChangeSet" when method == "POST":
                _changeSets.TryRemove(JObject.Parse(body)["ChangeSetID"]?.ToString() ?? "", out var changes);
                return Ok(new JObject { ["value"] = changes });
            case "Cubes": return CubesRoute(method, s, q, body);
            case "Dimensions": return DimensionsRoute(method, s, q, body);
            case "ExecuteMDX" when method == "POST": return ExecuteMdx(JObject.Parse(body)["MDX"]?.ToString() ?? "");
            case "ExecuteMDXSetExpression" when method == "POST": return ExecuteMdxSet(JObject.Parse(body)["MDX"]?.ToString() ?? "");
            case "Cellsets" when s[0].Key != null: return CellsetRoute(method, s, body);
            case "Processes": return ProcessesRoute(method, s, body);
            case "Chores": return ChoresRoute(method, s);
            // The model's folders are the server's Applications folder, which the root lists.
            case "Contents" when !_model.ApplicationFolders.Folders.Any(f => Model.Same(f.Name, "Applications")):
                var applications = new FolderDef { Name = "Applications", Folders = _model.ApplicationFolders.Folders, Documents = _model.ApplicationFolders.Documents };
                return ContentsRoute(method, s, q, new FolderDef { Folders = { applications } }, "");
            case "Contents": return ContentsRoute(method, s, q, _model.ApplicationFolders, "");
            // A user's type follows its admin groups; a user with an open session is active.
            case "Users": return Ok(List(_model.Users.Select(UserJson)));
            // Only groups that some model user belongs to are listed here, unlike a real TM1
            // server, which lists every group it defines, including groups with no members.
            case "Groups": return Ok(List(_model.Users.SelectMany(u => u.Groups).Distinct().Select(g => new JObject { ["Name"] = g })));
        }
        throw new NotFound($"Resource '{s[0].Name}' not found.");
    }

    private JObject UserJson(UserDef u) => new()
    {
        ["Name"] = u.Name, ["FriendlyName"] = u.Name, ["IsActive"] = _sessions.Values.Any(x => Model.Same(x, u.Name)),
        ["Type"] = new[] { "Admin", "SecurityAdmin", "DataAdmin", "OperationsAdmin" }.FirstOrDefault(t => u.Groups.Any(g => Model.Same(g, t))) ?? "User"
    };

    private static JObject List(IEnumerable<JToken> items) => new() { ["value"] = new JArray(items) };

    private static Result Count(int n) => Text(n.ToString(CultureInfo.InvariantCulture));

    // ---------------------------------------------------------------- cubes

    private CubeDef CubeOf(Segment seg) => _model.Cube(seg.Key) ?? throw new NotFound($"Cube '{seg.Key}' not found.");

    private Result CubesRoute(string method, List<Segment> s, IQueryCollection q, string body)
    {
        if (s[0].Key == null)
        {
            if (s.Count > 1 && s[1].Name == "$count") return Count(_model.Cubes.Count);
            return Ok(List(_model.Cubes.Select(CubeJson)));
        }
        var cube = CubeOf(s[0]);
        if (s.Count == 1) return Ok(CubeJson(cube));
        switch (s[1].Name)
        {
            case "Dimensions": return Ok(List(cube.Dimensions.Select(d => new JObject { ["Name"] = _model.Dimension(d).Name })));
            // The measures dimension is the cube's last one.
            case "MeasuresDimension": return Ok(new JObject { ["Name"] = cube.Dimensions.Last() });
            case "Views" when s[1].Key == null:
                return Ok(List(_model.Views.Where(v => Model.Same(v.Cube, cube.Name)).Select(v => new JObject { ["Name"] = v.Name })));
            case "Views":
                var view = _model.Views.FirstOrDefault(v => Model.Same(v.Cube, cube.Name) && Model.Same(v.Name, s[1].Key)) ?? throw new NotFound($"View '{s[1].Key}' not found.");
                return Ok(new JObject { ["Name"] = view.Name });
            // A private view is never found in this stub, unlike TM1, which keeps private views
            // per user and returns the caller's own.
            case "PrivateViews" when s[1].Key != null: throw new NotFound($"View '{s[1].Key}' not found.");
            case "tm1.Update" when method == "POST":
                foreach (JObject update in JArray.Parse(body))
                {
                    if (_changeSets.ContainsKey(q["!ChangeSet"].ToString())) _changeSets.AddOrUpdate(q["!ChangeSet"].ToString(), 1, (_, n) => n + 1);
                    var paths = update["Cells"][0]["Tuple@odata.bind"].Select(t => Segments(Uri.UnescapeDataString(t.ToString())).Last().Key).ToList();
                    Write(cube, paths, update["Value"]);
                }
                return NoContent();
        }
        throw new NotFound($"Resource '{s[1].Name}' of cube '{cube.Name}' not found.");
    }

    private JObject CubeJson(CubeDef c) => new()
    {
        ["Name"] = c.Name,
        ["Rules"] = c.Rules,
        ["Dimensions"] = new JArray(c.Dimensions.Select(d => new JObject { ["Name"] = d }))
    };

    // ---------------------------------------------------------------- dimensions and hierarchies

    private Result DimensionsRoute(string method, List<Segment> s, IQueryCollection q, string body)
    {
        if (s[0].Key == null)
        {
            if (s.Count > 1 && s[1].Name == "$count") return Count(_model.Dimensions.Count);
            return Ok(List(_model.Dimensions.Select(d => new JObject { ["Name"] = d.Name })));
        }
        var dim = _model.Dimension(s[0].Key) ?? throw new NotFound($"Dimension '{s[0].Key}' not found.");
        if (s.Count == 1) return Ok(new JObject { ["Name"] = dim.Name, ["UniqueName"] = $"[{dim.Name}]" });
        // Each dimension here has a single hierarchy, named as the dimension, and any other
        // hierarchy name gives 404. Planning Analytics also lets a dimension hold alternate
        // hierarchies, which its Hierarchies collection lists and addresses.
        if (s[1].Name == "Hierarchies" && s[1].Key == null) return Ok(List(new[] { HierarchyJson(dim) }));
        if (s[1].Name == "Hierarchies" && !Model.Same(s[1].Key, dim.Name)) throw new NotFound($"Hierarchy '{s[1].Key}' not found.");
        if (s[1].Name != "Hierarchies" && s[1].Name != "DefaultHierarchy") throw new NotFound($"Resource '{s[1].Name}' not found.");
        if (s.Count == 2) return Ok(HierarchyJson(dim));

        var rest = s.Skip(2).ToList();
        bool expandEdges = q["$expand"].ToString().Contains("Edges");
        switch (rest[0].Name)
        {
            case "Elements" when rest[0].Key == null:
                if (rest.Count > 1 && rest[1].Name == "$count") return Count(dim.Elements.Count);
                // The element list honours only the two $filter forms of Filter and ignores $top,
                // $skip, $select and $orderby. A real TM1 server applies these OData options to
                // element collections.
                return Ok(List(Filter(dim.Elements, q["$filter"], dim).Select(e => ElementJson(dim, e, expandEdges))));
            case "Elements":
                var element = dim.Element(rest[0].Key) ?? throw new NotFound($"Element '{rest[0].Key}' not found.");
                if (method == "DELETE" && rest.Count == 1) { DeleteElement(dim, element); return NoContent(); }
                if (method == "POST" && rest.Count > 1 && rest[1].Name == "tm1.SetComponent")
                {
                    var component = JObject.Parse(body);
                    dim.Edges.Add(new EdgeDef { Parent = element.Name, Child = component["ComponentName"]?.ToString(), Weight = component["Weight"]?.Value<double>() ?? 1 });
                    return NoContent();
                }
                if (rest.Count > 1 && rest[1].Name == "Edges") return Ok(List(dim.Children(element.Name).Select(EdgeJson)));
                return Ok(ElementJson(dim, element, expandEdges));
            case "tm1.SetElement" when method == "POST":
                var added = JObject.Parse(body);
                dim.Elements.Add(new ElementDef { Name = added["Name"]?.ToString(), Type = added["Type"]?.ToString() ?? "Numeric" });
                return NoContent();
            case "Edges" when rest[0].Key == null:
                var edges = dim.Edges.AsEnumerable();
                var filter = q["$filter"].ToString();
                if (filter.Length > 0)
                {
                    var m = Regex.Match(filter, @"^Component/Name eq '(?<n>(?:[^']|'')*)'$");
                    if (!m.Success) throw new BadRequest($"Filter '{filter}' is not supported.");
                    edges = dim.Parents(m.Groups["n"].Value.Replace("''", "'"));
                }
                return Ok(List(edges.Select(EdgeJson)));
            case "Edges":
                var edge = dim.Edges.FirstOrDefault(e => Model.Same(e.Parent, rest[0].Keys.GetValueOrDefault("ParentName")) && Model.Same(e.Child, rest[0].Keys.GetValueOrDefault("ComponentName")))
                           ?? throw new NotFound("Edge not found.");
                return Ok(EdgeJson(edge));
            case "Levels":
                if (rest.Count > 1 && rest[1].Name == "$count") return Count(dim.Depth);
                return Ok(List(Enumerable.Range(0, dim.Depth).Select(l => new JObject { ["Number"] = l, ["Name"] = $"level{l:000}", ["Cardinality"] = dim.Elements.Count(e => dim.Level(e.Name) == l) })));
            // The model's subsets are public; a session has no private ones.
            case "Subsets" when rest[0].Key == null: return Ok(List(dim.Subsets.Select(x => new JObject { ["Name"] = x.Name, ["Alias"] = "" })));
            case "PrivateSubsets" when rest[0].Key == null: return Ok(List(Array.Empty<JToken>()));
            case "tm1.CreateSessionSubset" when method == "POST": return CreateSessionSubset(dim, body);
            case "SessionSubsets" when rest[0].Key != null:
                if (!_sessionSubsets.TryGetValue(rest[0].Key, out var session) || session.Dim != dim) throw new NotFound($"Subset '{rest[0].Key}' not found.");
                if (method == "DELETE") { _sessionSubsets.TryRemove(rest[0].Key, out _); return NoContent(); }
                if (rest.Count > 1 && rest[1].Name == "Elements") return Ok(List(session.Elements.Select(e => ElementJson(dim, e, false))));
                return Ok(new JObject { ["Name"] = rest[0].Key });
            case "Subsets" or "PrivateSubsets" when rest[0].Key != null:
                var subset = rest[0].Name == "Subsets" ? dim.Subsets.FirstOrDefault(x => Model.Same(x.Name, rest[0].Key)) : null;
                if (subset == null) throw new NotFound($"Subset '{rest[0].Key}' not found.");
                var members = subset.Elements.Select(dim.Element).Where(e => e != null).ToList();
                if (rest.Count > 1 && rest[1].Name == "Elements")
                {
                    IEnumerable<ElementDef> page = members;
                    if (int.TryParse(q["$skip"], out var skip)) page = page.Skip(skip);
                    if (int.TryParse(q["$top"], out var top)) page = page.Take(top);
                    return Ok(List(page.Select(e => ElementJson(dim, e, false))));
                }
                return Ok(new JObject
                {
                    ["Name"] = subset.Name, ["UniqueName"] = $"[{dim.Name}].[{dim.Name}].[{subset.Name}]", ["Alias"] = "", ["Expression"] = null, ["ExpandAbove"] = false,
                    ["Elements"] = new JArray(members.Select(e => new JObject { ["Name"] = e.Name })), ["Elements@odata.count"] = members.Count
                });
            case "ElementAttributes":
                return Ok(List(dim.Attributes.Select(a => new JObject { ["Name"] = a.Name, ["Type"] = a.Type })));
        }
        throw new NotFound($"Resource '{rest[0].Name}' not found.");
    }

    /// <summary>A deleted element takes its edges, its attribute values and the cells of every cube that it names with it.</summary>
    private void DeleteElement(DimensionDef dim, ElementDef element)
    {
        dim.Elements.Remove(element);
        dim.Edges.RemoveAll(e => Model.Same(e.Parent, element.Name) || Model.Same(e.Child, element.Name));
        foreach (var name in dim.AttributeValues.Keys.Where(k => Model.Same(k, element.Name)).ToList()) dim.AttributeValues.Remove(name);
        lock (_lock)
            foreach (var cube in _model.Cubes)
            {
                int i = cube.Dimensions.FindIndex(d => Model.Same(d, dim.Name)) + 1;
                if (i == 0) continue;
                foreach (var key in _values.Keys.Where(k => k.Split('|') is var t && Model.Same(t[0], cube.Name) && Model.Same(t[i], element.Name)).ToList()) _values.Remove(key);
            }
    }

    private static IEnumerable<ElementDef> Filter(List<ElementDef> elements, string filter, DimensionDef dim)
    {
        if (string.IsNullOrEmpty(filter)) return elements;
        var m = Regex.Match(filter, @"^Index eq (?<i>\d+)$");
        if (m.Success) return elements.Where(e => dim.IndexOf(e) == int.Parse(m.Groups["i"].Value));
        m = Regex.Match(filter, @"^Type eq\s+ibm\.tm1\.api\.v1\.ElementType'(?<t>\w+)'$");
        if (m.Success) return elements.Where(e => TypeOf(dim, e) == m.Groups["t"].Value);
        throw new BadRequest($"Filter '{filter}' is not supported.");
    }

    private JObject HierarchyJson(DimensionDef dim) => new()
    {
        ["Name"] = dim.Name,
        ["UniqueName"] = $"[{dim.Name}].[{dim.Name}]",
        ["Cardinality"] = dim.Elements.Count
    };

    private static JObject EdgeJson(EdgeDef e) => new() { ["ParentName"] = e.Parent, ["ComponentName"] = e.Child, ["Weight"] = e.Weight };

    private JObject ElementJson(DimensionDef dim, ElementDef e, bool withEdges)
    {
        var attributes = new JObject();
        foreach (var a in dim.Attributes)
            attributes[a.Name] = JToken.FromObject(dim.AttributeValues.FirstOrDefault(v => Model.Same(v.Key, e.Name)).Value?.GetValueOrDefault(a.Name) ?? (a.Type == "Numeric" ? 0 : ""));
        var json = new JObject
        {
            ["Name"] = e.Name,
            ["UniqueName"] = $"[{dim.Name}].[{dim.Name}].[{e.Name}]",
            ["Type"] = TypeOf(dim, e),
            ["Level"] = dim.Level(e.Name),
            ["Index"] = dim.IndexOf(e),
            ["Attributes"] = attributes
        };
        if (withEdges) json["Edges"] = new JArray(dim.Children(e.Name).Select(EdgeJson));
        return json;
    }

    private static string TypeOf(DimensionDef dim, ElementDef e) => e is CalculatedElement || dim.Children(e.Name).Count > 0 ? "Consolidated" : e.Type == "String" ? "String" : "Numeric";

    // ---------------------------------------------------------------- cells

    public sealed class Cellset
    {
        public CubeDef Cube;
        public List<List<List<(DimensionDef Dim, ElementDef Element)>>> Axes = new();
        public List<List<(DimensionDef Dim, ElementDef Element)>> Cells = new();

        /// <summary>Cells run with axis 0 fastest; the slicer's members belong to every cell.</summary>
        public void Fill(List<(DimensionDef, ElementDef)> slicer)
        {
            Cells.Clear();
            var rows = Axes.Count > 1 ? Axes[1] : new List<List<(DimensionDef, ElementDef)>> { new() };
            foreach (var row in rows)
                foreach (var col in Axes[0])
                    Cells.Add(slicer.Concat(row).Concat(col).ToList());
        }
    }

    private JObject CellsetJson(string id, Cellset cs)
    {
        var axes = new JArray();
        for (int a = 0; a < cs.Axes.Count; a++)
        {
            var dims = cs.Axes[a].FirstOrDefault() ?? new();
            axes.Add(new JObject
            {
                ["Ordinal"] = a,
                ["Cardinality"] = cs.Axes[a].Count,
                ["Hierarchies"] = new JArray(dims.Select(d => new JObject { ["Name"] = d.Dim.Name, ["UniqueName"] = $"[{d.Dim.Name}].[{d.Dim.Name}]" })),
                ["Tuples"] = new JArray(cs.Axes[a].Select((t, i) => new JObject { ["Ordinal"] = i, ["Members"] = new JArray(t.Select(MemberJson)) }))
            });
        }
        return new JObject
        {
            ["ID"] = id,
            ["Axes"] = axes,
            ["Cells"] = new JArray(cs.Cells.Select((c, i) =>
            {
                bool consolidated = c.Any(x => TypeOf(x.Dim, x.Element) == "Consolidated");
                // Cell values come only from stored leaves and weighted consolidation. The cube's
                // Rules text is returned but never evaluated, so RuleDerived is always false,
                // unlike TM1, which computes rule-derived cells.
                var value = Value(cs.Cube, c);
                return new JObject
                {
                    ["Ordinal"] = i,
                    // A whole number goes out without a fraction (-1, not -1.0), as the server writes it.
                    ["Value"] = value is double d && d == Math.Floor(d) && Math.Abs(d) < 1e15 ? new JValue((long)d) : JToken.FromObject(value ?? JValue.CreateNull()),
                    // Updateable flags: 0 writable, 1 read-only (a consolidation is not written).
                    ["Updateable"] = consolidated ? 1 : 0,
                    ["Consolidated"] = consolidated,
                    ["RuleDerived"] = false,
                    ["Members"] = new JArray(c.Select(MemberJson))
                };
            }))
        };
    }

    private JObject MemberJson((DimensionDef Dim, ElementDef Element) m) => new()
    {
        ["Name"] = m.Element.Name,
        ["UniqueName"] = $"[{m.Dim.Name}].[{m.Dim.Name}].[{m.Element.Name}]",
        ["Type"] = "Regular",
        ["Ordinal"] = m.Dim.IndexOf(m.Element) - 1,
        ["DisplayInfo"] = 0,
        ["DisplayInfoAbove"] = 0,
        ["Element"] = ElementJson(m.Dim, m.Element, false)
    };

    /// <summary>A leaf cell's value as written (0 or "" when none); a consolidated one sums its children by weight.</summary>
    private object Value(CubeDef cube, List<(DimensionDef Dim, ElementDef Element)> cell)
    {
        var ordered = cube.Dimensions.Select(d => cell.First(c => Model.Same(c.Dim.Name, d))).ToList();
        int consolidated = ordered.FindIndex(c => TypeOf(c.Dim, c.Element) == "Consolidated");
        if (consolidated < 0)
        {
            lock (_lock)
            {
                _values.TryGetValue(Key(cube.Name, ordered.Select(o => o.Element.Name)), out var v);
                return v ?? (ordered.Any(o => o.Element.Type == "String") ? "" : 0.0);
            }
        }
        var parent = ordered[consolidated];
        double sum = 0;
        if (parent.Element is CalculatedElement calculated)
        {
            foreach (var member in calculated.Set)
            {
                var child = ordered.ToList();
                child[consolidated] = (parent.Dim, member);
                if (Value(cube, child) is double d) sum += d;
            }
            return sum;
        }
        foreach (var edge in parent.Dim.Children(parent.Element.Name))
        {
            var child = ordered.ToList();
            child[consolidated] = (parent.Dim, parent.Dim.Element(edge.Child));
            if (Value(cube, child) is double d) sum += d * edge.Weight;
        }
        return sum;
    }

    private void Write(CubeDef cube, List<string> elements, JToken value)
    {
        if (elements.Count != cube.Dimensions.Count) throw new BadRequest("Wrong number of elements.");
        var cell = cube.Dimensions.Select((d, i) =>
        {
            var dim = _model.Dimension(d);
            return (dim, dim.Element(elements[i]) ?? throw new NotFound($"Element '{elements[i]}' not found in '{dim.Name}'."));
        }).ToList();
        if (cell.Any(c => TypeOf(c.dim, c.Item2) == "Consolidated")) throw new BadRequest("A consolidated cell can not be written.");
        bool isString = cell.Any(c => c.Item2.Type == "String");
        object stored = isString ? value?.ToString() ?? "" : value.Type is JTokenType.Integer or JTokenType.Float ? value.Value<double>() : double.Parse(value.ToString(), CultureInfo.InvariantCulture);
        lock (_lock) _values[Key(cube.Name, cell.Select(c => c.Item2.Name))] = stored;
    }

    private Result CellsetRoute(string method, List<Segment> s, string body)
    {
        if (!_cellsets.TryGetValue(s[0].Key, out var cs)) throw new NotFound($"Cellset '{s[0].Key}' not found.");
        if (method == "DELETE") { _cellsets.TryRemove(s[0].Key, out _); return NoContent(); }
        if (s.Count > 1 && s[1].Name == "tm1.Update" && method == "POST")
        {
            var token = JToken.Parse(body);
            var updates = token is JArray array
                ? array.Select(u => (Begin: u["Ordinal"].Value<int>(), End: u["Ordinal"].Value<int>(), Value: u["Value"]))
                : new[] { (Begin: token["BeginOrdinal"].Value<int>(), End: token["EndOrdinal"].Value<int>(), Value: token["Value"]) };
            foreach (var u in updates)
                for (int i = u.Begin; i <= u.End; i++)
                    Write(cs.Cube, cs.Cube.Dimensions.Select(d => cs.Cells[i].First(c => Model.Same(c.Dim.Name, d)).Element.Name).ToList(), u.Value);
            return NoContent();
        }
        return Ok(CellsetJson(s[0].Key, cs));
    }

    // ---------------------------------------------------------------- processes and chores

    private Result ProcessesRoute(string method, List<Segment> s, string body)
    {
        if (s[0].Key == null)
        {
            if (s.Count > 1 && s[1].Name == "$count") return Count(_model.Processes.Count);
            // Every process is listed with no variables and a data source of type None, whatever
            // it does. A real TM1 server returns each process's own variables and data source.
            return Ok(List(_model.Processes.Select(p => new JObject
            {
                ["Name"] = p.Name,
                ["Parameters"] = new JArray(p.Parameters.Select(x => new JObject
                {
                    ["Name"] = x.Name, ["Prompt"] = x.Prompt, ["Type"] = x.Type,
                    ["Value"] = x.Type == "Numeric" ? JToken.FromObject(double.Parse(x.Value, CultureInfo.InvariantCulture)) : x.Value
                })),
                ["Variables"] = new JArray(),
                ["VariablesUIData"] = new JArray(),
                ["DataSource"] = new JObject { ["Type"] = "None" }
            })));
        }
        var process = _model.Processes.FirstOrDefault(p => Model.Same(p.Name, s[0].Key)) ?? throw new NotFound($"Process '{s[0].Key}' not found.");
        if (s.Count > 1 && s[1].Name == "tm1.Execute" && method == "POST")
        {
            var given = string.IsNullOrWhiteSpace(body) ? new Dictionary<string, string>() :
                (JObject.Parse(body)["Parameters"] as JArray ?? new JArray()).ToDictionary(p => p["Name"].ToString(), p => p["Value"]?.ToString(), StringComparer.OrdinalIgnoreCase);
            // Executing a process here only makes the single cell write its model entry describes,
            // unlike TM1, which runs the process's own code.
            Run(process, given);
            return NoContent();
        }
        return Ok(new JObject { ["Name"] = process.Name });
    }

    /// <summary>Runs a process: its parameters (defaults overridden by those given) fill its write.</summary>
    private void Run(ProcessDef process, IDictionary<string, string> given)
    {
        var values = process.Parameters.ToDictionary(p => p.Name, p => given.TryGetValue(p.Name, out var v) ? v : p.Value, StringComparer.OrdinalIgnoreCase);
        string Fill(string text) => Regex.Replace(text, "%(?<p>[^%]+)%", m => values.GetValueOrDefault(m.Groups["p"].Value, m.Value));
        if (process.Writes != null)
        {
            var cube = _model.Cube(process.Writes.Cube) ?? throw new BadRequest($"Process '{process.Name}' writes to an unknown cube.");
            Write(cube, process.Writes.Tuple.Select(Fill).ToList(), new JValue(Fill(process.Writes.Value)));
        }
    }

    private Result ChoresRoute(string method, List<Segment> s)
    {
        if (s[0].Key == null)
        {
            if (s.Count > 1 && s[1].Name == "$count") return Count(_model.Chores.Count);
            // Every chore gets the same fixed start time and daily frequency and is always
            // reported inactive. Its steps run only when tm1.Execute is posted. A real TM1 server
            // reports each chore's own schedule and runs active chores on it.
            return Ok(List(_model.Chores.Select(c => new JObject
            {
                ["Name"] = c.Name, ["StartTime"] = "2026-01-01T00:00:00Z", ["DSTSensitive"] = false, ["Active"] = false,
                ["ExecutionMode"] = "SingleCommit", ["Frequency"] = "P1DT00H00M00S"
            })));
        }
        var chore = _model.Chores.FirstOrDefault(c => Model.Same(c.Name, s[0].Key)) ?? throw new NotFound($"Chore '{s[0].Key}' not found.");
        if (s.Count > 1 && s[1].Name == "tm1.Execute" && method == "POST")
        {
            foreach (var step in chore.Steps)
                Run(_model.Processes.FirstOrDefault(p => Model.Same(p.Name, step.Process)) ?? throw new BadRequest($"Chore step process '{step.Process}' not found."), step.Parameters);
            return NoContent();
        }
        return Ok(new JObject { ["Name"] = chore.Name });
    }

    // ---------------------------------------------------------------- application folders

    private Result ContentsRoute(string method, List<Segment> s, IQueryCollection q, FolderDef folder, string path)
    {
        var seg = s[0];
        if (seg.Key == null)
        {
            var filter = q["$filter"].ToString();
            IEnumerable<JObject> entries = filter switch
            {
                "" => folder.Folders.Select(FolderJson).Concat(folder.Documents.Select(d => DocumentJson(d, false))),
                "isof(ibm.tm1.api.v1.Folder)" => folder.Folders.Select(FolderJson),
                "isof(ibm.tm1.api.v1.DocumentReference)" => folder.Documents.Select(d => DocumentJson(d, q["$expand"].ToString().Contains("Document"))),
                _ => throw new BadRequest($"Filter '{filter}' is not supported.")
            };
            return Ok(List(entries));
        }
        var sub = folder.Folders.FirstOrDefault(f => Model.Same(f.Name, seg.Key));
        if (sub != null) return s.Count == 1 ? Ok(FolderJson(sub)) : ContentsRoute(method, s.Skip(1).ToList(), q, sub, path + "/" + sub.Name);
        var doc = folder.Documents.FirstOrDefault(d => Model.Same(d.Name, seg.Key)) ?? throw new NotFound($"Content '{seg.Key}' not found.");
        if (s.Count == 1) return Ok(DocumentJson(doc, q["$expand"].ToString().Contains("Document")));
        if (s.Count == 3 && s[1].Name == "Document" && s[2].Name == "Content")
        {
            if (method == "GET") return new Result(200, doc.Bytes, "application/octet-stream");
        }
        throw new NotFound($"Resource '{s[1].Name}' not found.");
    }

    private static JObject FolderJson(FolderDef f) => new()
    {
        ["@odata.type"] = "#ibm.tm1.api.v1.Folder", ["ID"] = f.Name, ["Name"] = f.Name, ["Contents@odata.count"] = f.Folders.Count
    };

    private static JObject DocumentJson(DocumentDef d, bool withDocument)
    {
        var json = new JObject { ["@odata.type"] = "#ibm.tm1.api.v1.DocumentReference", ["ID"] = d.Name, ["Name"] = d.Name };
        // LastUpdated is a fixed timestamp for every document, whereas a real TM1 server reports
        // when each document was last changed.
        if (withDocument)
            json["Document"] = new JObject
            {
                ["ID"] = d.Name, ["Name"] = d.Name, ["Size"] = d.Bytes.Length, ["LastUpdated"] = "2026-01-01T00:00:00Z",
                ["Content@odata.mediaContentType"] = "application/octet-stream"
            };
        return json;
    }
}
