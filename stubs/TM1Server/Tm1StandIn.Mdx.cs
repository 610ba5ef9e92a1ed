// Stand-in for a TM1 / Planning Analytics server: the MDX it evaluates against the model. Sets are
// brace lists of members and tuples, [Dim].[Hier].[Elem] or [Dim].[Elem] members, .Children and
// .Members, TM1SUBSETALL, TM1SUBSETTOSET, TM1SORT, TM1SORTBYINDEX, DISTINCT, INTERSECT, crossjoins (*), TM1FILTERBYLEVEL,
// TM1DRILLDOWNMEMBER, DESCENDANTS, HIERARCHIZE and FILTER on ISLEAF or a property; queries take WITH MEMBER ... AS AGGREGATE(set),
// NON EMPTY, TM1IGNORE_BADTUPLES and a WHERE tuple. Any other form is refused (400).
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TM1Server;

public sealed partial class Tm1StandIn
{
    /// <summary>A member that a query's WITH clause defines: the sum of a set's members.</summary>
    private sealed class CalculatedElement : ElementDef { public List<ElementDef> Set = new(); }

    private sealed class MdxParser
    {
        private readonly Tm1StandIn _server;
        private readonly List<string> _tokens = new();
        private readonly Dictionary<string, CalculatedElement> _calculated = new(StringComparer.OrdinalIgnoreCase);
        private int _pos;

        public MdxParser(Tm1StandIn server, string mdx)
        {
            _server = server;
            for (int i = 0; i < mdx.Length;)
            {
                char c = mdx[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int start = i;
                if (c == '[') { i++; while (i < mdx.Length && !(mdx[i] == ']' && (i + 1 >= mdx.Length || mdx[i + 1] != ']'))) i += mdx[i] == ']' ? 2 : 1; i++; }
                else if (c is '\'' or '"') { i++; while (i < mdx.Length && !(mdx[i] == c && (i + 1 >= mdx.Length || mdx[i + 1] != c))) i += mdx[i] == c ? 2 : 1; i++; }
                else if (char.IsLetterOrDigit(c) || c == '_') while (i < mdx.Length && (char.IsLetterOrDigit(mdx[i]) || mdx[i] == '_')) i++;
                else i++;
                _tokens.Add(mdx.Substring(start, Math.Min(i, mdx.Length) - start));
            }
        }

        private string Peek => _pos < _tokens.Count ? _tokens[_pos] : "";
        private bool Is(string t) => string.Equals(Peek, t, StringComparison.OrdinalIgnoreCase);
        private bool Accept(string t) { if (!Is(t)) return false; _pos++; return true; }
        private void Expect(string t) { if (!Accept(t)) throw new BadRequest($"MDX: '{t}' expected at '{Peek}'."); }
        public void End() { if (_pos < _tokens.Count) throw new BadRequest($"MDX: unexpected '{Peek}'."); }

        private string Text()
        {
            var t = Peek;
            if (t.Length < 2 || t[0] is not ('\'' or '"')) throw new BadRequest($"MDX: string expected at '{t}'.");
            _pos++;
            return t.Substring(1, t.Length - 2).Replace(new string(t[0], 2), t[0].ToString());
        }

        /// <summary>A dotted list of bracketed names: [a].[b].[c].</summary>
        private List<string> Names()
        {
            var names = new List<string>();
            do
            {
                if (!Peek.StartsWith("[")) throw new BadRequest($"MDX: name expected at '{Peek}'.");
                names.Add(Peek.Substring(1, Peek.Length - 2).Replace("]]", "]"));
                _pos++;
            } while (Peek == "." && _pos + 1 < _tokens.Count && _tokens[_pos + 1].StartsWith("[") && Accept("."));
            return names;
        }

        private DimensionDef Hierarchy()
        {
            var names = Names();
            // Only the hierarchy named after its dimension is recognised here, and any other
            // hierarchy name is reported as not found, whereas Planning Analytics dimensions can
            // also hold alternate hierarchies that MDX can address.
            if (names.Count > 2 || (names.Count == 2 && !Model.Same(names[0], names[1]))) throw new BadRequest($"MDX: hierarchy '{string.Join(".", names)}' not found.");
            return _server._model.Dimension(names[0]) ?? throw new NotFound($"Dimension '{names[0]}' not found.");
        }

        /// <summary>A member, or (for [Dim] and [Dim].[Hier]) the hierarchy's members.</summary>
        private List<(DimensionDef, ElementDef)> Reference()
        {
            var names = Names();
            var dim = _server._model.Dimension(names[0]) ?? throw new NotFound($"Dimension '{names[0]}' not found.");
            if (names.Count == 3 && !Model.Same(names[0], names[1])) throw new NotFound($"Hierarchy '{names[1]}' not found.");
            if (names.Count > 3) throw new BadRequest($"MDX: member '{string.Join(".", names)}' not supported.");
            var name = names.Last();
            ElementDef element = names.Count == 1 ? null : _calculated.GetValueOrDefault($"{dim.Name}|{name}") ?? dim.Element(name);
            if (element == null && !(names.Count == 2 && Model.Same(name, dim.Name)) && names.Count > 1) throw new NotFound($"Element '{name}' not found in '{dim.Name}'.");
            if (Accept("."))
            {
                if (Accept("Children") && element != null) return dim.Children(element.Name).Select(e => (dim, dim.Element(e.Child))).ToList();
                if (Accept("Members") && element == null) return dim.Elements.Select(e => (dim, e)).ToList();
                throw new BadRequest($"MDX: '.{Peek}' not supported here.");
            }
            if (element == null) throw new BadRequest($"MDX: '{string.Join(".", names)}' is a hierarchy, not a member.");
            return new() { (dim, element) };
        }

        /// <summary>A set: tuples of members; sets joined by '*' give their crossjoin.</summary>
        public List<List<(DimensionDef Dim, ElementDef Element)>> Set(bool ignoreBad = false)
        {
            var set = Primary(ignoreBad);
            while (Accept("*"))
            {
                var other = Primary(ignoreBad);
                set = set.SelectMany(t => other.Select(u => t.Concat(u).ToList())).ToList();
            }
            return set;
        }

        private List<List<(DimensionDef Dim, ElementDef Element)>> Single(DimensionDef dim, IEnumerable<ElementDef> elements) =>
            elements.Select(e => new List<(DimensionDef, ElementDef)> { (dim, e) }).ToList();

        /// <summary>The element and all below it, each parent before its children.</summary>
        private static IEnumerable<ElementDef> Descendants(DimensionDef dim, ElementDef element) =>
            new[] { element }.Concat(dim.Children(element.Name).SelectMany(c => Descendants(dim, dim.Element(c.Child))));

        /// <summary>FILTER's condition on the current member: ISLEAF, Properties('a') = 'v', NOT and OR.</summary>
        private Func<DimensionDef, ElementDef, bool> Condition()
        {
            Func<DimensionDef, ElementDef, bool> term;
            if (Accept("NOT"))
            {
                var inner = Condition();
                return (d, e) => !inner(d, e);
            }
            if (Accept("ISLEAF"))
            {
                Expect("(");
                CurrentMember();
                Expect(")");
                term = (d, e) => d.Children(e.Name).Count == 0;
            }
            else
            {
                CurrentMember();
                Expect(".");
                Expect("Properties");
                Expect("(");
                var attribute = Text();
                Expect(")");
                Expect("=");
                var value = Text();
                term = (d, e) => d.AttributeValues.GetValueOrDefault(e.Name)?.GetValueOrDefault(attribute)?.ToString() == value;
            }
            if (!Accept("OR")) return term;
            var rest = Condition();
            return (d, e) => term(d, e) || rest(d, e);
        }

        private void CurrentMember()
        {
            Names();
            Expect(".");
            Expect("CurrentMember");
        }

        private List<List<(DimensionDef Dim, ElementDef Element)>> Primary(bool ignoreBad)
        {
            if (Accept("TM1FILTERBYLEVEL"))
            {
                Expect("(");
                var set = Set(ignoreBad);
                Expect(",");
                var level = int.Parse(_tokens[_pos++]);
                Expect(")");
                return set.Where(t => t[0].Dim.Level(t[0].Element.Name) == level).ToList();
            }
            if (Accept("TM1DRILLDOWNMEMBER"))
            {
                Expect("(");
                var set = Set(ignoreBad);
                Expect(",");
                // Only the ALL, RECURSIVE form is accepted here, whereas TM1DRILLDOWNMEMBER on a
                // real server also takes a set of members to drill and drills a single level when
                // RECURSIVE is left out.
                Expect("ALL");
                Expect(",");
                Expect("RECURSIVE");
                Expect(")");
                return set.SelectMany(t => Single(t[0].Dim, Descendants(t[0].Dim, t[0].Element))).ToList();
            }
            if (Accept("DESCENDANTS"))
            {
                Expect("(");
                var member = Reference().Single();
                Expect(")");
                return Single(member.Item1, Descendants(member.Item1, member.Item2));
            }
            if (Accept("HIERARCHIZE"))
            {
                // Parents come before their children, in the order of the dimension's roots.
                Expect("(");
                var set = Set(ignoreBad);
                Expect(")");
                var dim = set.FirstOrDefault()?[0].Dim;
                if (dim == null) return set;
                var order = dim.Elements.Where(e => dim.Parents(e.Name).Count == 0).SelectMany(e => Descendants(dim, e)).ToList();
                return set.OrderBy(t => order.IndexOf(t[0].Element)).ToList();
            }
            if (Accept("FILTER"))
            {
                Expect("(");
                var set = Set(ignoreBad);
                Expect(",");
                var condition = Condition();
                Expect(")");
                return set.Where(t => condition(t[0].Dim, t[0].Element)).ToList();
            }
            if (Accept("{"))
            {
                var tuples = new List<List<(DimensionDef, ElementDef)>>();
                if (Accept("}")) return tuples;
                do
                {
                    int start = _pos;
                    try { tuples.AddRange(Set(ignoreBad)); }
                    catch (NotFound) when (ignoreBad)
                    {
                        // A bad tuple is left out: skip to the next item of this list.
                        _pos = start;
                        for (int depth = 0; _pos < _tokens.Count && !(depth == 0 && (Peek == "," || Peek == "}")); _pos++)
                            depth += Peek is "{" or "(" ? 1 : Peek is "}" or ")" ? -1 : 0;
                    }
                } while (Accept(","));
                Expect("}");
                return tuples;
            }
            if (Accept("("))
            {
                // A parenthesised set, or a tuple of one member of each of several dimensions.
                var parts = new List<List<List<(DimensionDef Dim, ElementDef Element)>>>();
                do parts.Add(Set(ignoreBad)); while (Accept(","));
                Expect(")");
                if (parts.Count == 1) return parts[0];
                if (parts.Any(p => p.Count != 1)) throw new BadRequest("MDX: a tuple takes single members.");
                return new() { parts.SelectMany(p => p[0]).ToList() };
            }
            if (Accept("TM1SUBSETALL"))
            {
                Expect("(");
                var dim = Hierarchy();
                Expect(")");
                return dim.Elements.Select(e => new List<(DimensionDef, ElementDef)> { (dim, e) }).ToList();
            }
            if (Is("TM1SORT") || Is("TM1SORTBYINDEX"))
            {
                // Members by name, or by their index in the dimension, ASC or DESC.
                bool byIndex = Is("TM1SORTBYINDEX");
                _pos++;
                Expect("(");
                var set = Set(ignoreBad);
                Expect(",");
                bool descending = Accept("DESC");
                if (!descending) Expect("ASC");
                Expect(")");
                var sorted = byIndex
                    ? set.OrderBy(t => t[0].Dim.IndexOf(t[0].Element)).ToList()
                    : set.OrderBy(t => t[0].Element.Name, StringComparer.OrdinalIgnoreCase).ToList();
                if (descending) sorted.Reverse();
                return sorted;
            }
            if (Accept("TM1SUBSETTOSET"))
            {
                Expect("(");
                var dim = Hierarchy();
                Expect(",");
                var name = Text();
                // The optional third argument names the subset's kind; the model's subsets are public.
                if (Accept(",") && !Model.Same(Text(), "public")) throw new NotFound($"Private subset '{name}' not found.");
                Expect(")");
                return _server.SubsetMembers(dim, name).Select(e => new List<(DimensionDef, ElementDef)> { (dim, e) }).ToList();
            }
            if (Accept("DISTINCT"))
            {
                Expect("(");
                var set = Set(ignoreBad);
                Expect(")");
                return set.DistinctBy(t => string.Join("|", t.Select(m => m.Dim.Name + "|" + m.Element.Name))).ToList();
            }
            if (Accept("INTERSECT"))
            {
                Expect("(");
                var first = Set(ignoreBad);
                Expect(",");
                var second = Set(ignoreBad);
                Expect(")");
                // Every duplicate in the first set is kept and no ALL flag is read, whereas
                // standard MDX INTERSECT removes duplicates unless ALL is given.
                return first.Where(t => second.Any(u => u.SequenceEqual(t))).ToList();
            }
            if (Peek.StartsWith("[")) return Reference().Select(m => new List<(DimensionDef, ElementDef)> { m }).ToList();
            throw new BadRequest($"MDX: '{Peek}' not supported.");
        }

        /// <summary>WITH MEMBER [Dim].[Hier].[Name] AS AGGREGATE(set) ...</summary>
        public void With()
        {
            if (!Accept("WITH")) return;
            while (Accept("MEMBER"))
            {
                var names = Names();
                var dim = _server._model.Dimension(names[0]) ?? throw new NotFound($"Dimension '{names[0]}' not found.");
                Expect("AS");
                Expect("AGGREGATE");
                Expect("(");
                var set = Set();
                Expect(")");
                if (set.Any(t => t.Count != 1 || t[0].Dim != dim)) throw new BadRequest("MDX: AGGREGATE takes members of the member's own dimension.");
                _calculated[$"{dim.Name}|{names.Last()}"] = new CalculatedElement { Name = names.Last(), Set = set.Select(t => t[0].Element).ToList() };
            }
        }

        public Cellset Query()
        {
            With();
            Expect("SELECT");
            var axes = new List<(List<List<(DimensionDef, ElementDef)>> Set, bool NonEmpty)>();
            do
            {
                bool nonEmpty = Accept("NON") && Accept("EMPTY");
                bool ignoreBad = Accept("TM1IGNORE_BADTUPLES");
                var set = Set(ignoreBad);
                Expect("ON");
                if (!(Accept(axes.Count.ToString()) || Accept(axes.Count == 0 ? "COLUMNS" : "ROWS"))) throw new BadRequest($"MDX: axis {axes.Count} expected at '{Peek}'.");
                axes.Add((set, nonEmpty));
            } while (axes.Count < 2 && Accept(","));
            Expect("FROM");
            var cubeName = Names();
            var cube = _server._model.Cube(cubeName[0]) ?? throw new NotFound($"Cube '{cubeName[0]}' not found.");
            var slicer = new List<(DimensionDef, ElementDef)>();
            if (Accept("WHERE"))
            {
                var where = Set();
                if (where.Count != 1) throw new BadRequest("MDX: WHERE takes one tuple.");
                slicer = where[0];
            }
            End();
            var cellset = new Cellset { Cube = cube };
            foreach (var axis in axes) cellset.Axes.Add(axis.Set);
            cellset.Fill(slicer);
            // NON EMPTY leaves out the tuples of an axis whose cells are all empty.
            for (int a = 0; a < axes.Count; a++)
            {
                if (!axes[a].NonEmpty) continue;
                var axis = cellset.Axes[a];
                cellset.Axes[a] = axis.Where(t => cellset.Cells.Any(c => t.All(c.Contains) && !_server.IsEmpty(_server.Value(cube, c)))).ToList();
                cellset.Fill(slicer);
            }
            if (cellset.Cells.Any(c => c.Count != cube.Dimensions.Count)) throw new BadRequest("Every cell must name one element of each dimension of the cube.");
            return cellset;
        }
    }

    private bool IsEmpty(object value) => value is null or 0.0 or "";

    private List<ElementDef> SubsetMembers(DimensionDef dim, string name)
    {
        var subset = dim.Subsets.FirstOrDefault(x => Model.Same(x.Name, name)) ?? throw new NotFound($"Subset '{name}' not found.");
        return subset.Elements.Select(dim.Element).Where(e => e != null).ToList();
    }

    private Result ExecuteMdx(string mdx)
    {
        var cellset = new MdxParser(this, mdx).Query();
        var id = Guid.NewGuid().ToString("N");
        _cellsets[id] = cellset;
        return Created(CellsetJson(id, cellset));
    }

    /// <summary>ExecuteMDXSetExpression: the set as one axis, optionally with DIMENSION PROPERTIES.</summary>
    private Result ExecuteMdxSet(string mdx)
    {
        mdx = Regex.Replace(mdx, @"\s+DIMENSION\s+PROPERTIES\s+.*$", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        var parser = new MdxParser(this, mdx);
        var set = parser.Set();
        parser.End();
        var dims = set.FirstOrDefault() ?? new();
        return Created(new JObject
        {
            ["Ordinal"] = 0,
            ["Cardinality"] = set.Count,
            ["Hierarchies"] = new JArray(dims.Select(d => new JObject { ["Name"] = d.Dim.Name, ["UniqueName"] = $"[{d.Dim.Name}].[{d.Dim.Name}]" })),
            ["Tuples"] = new JArray(set.Select((t, i) => new JObject { ["Ordinal"] = i, ["Members"] = new JArray(t.Select(MemberJson)) }))
        });
    }

    /// <summary>tm1.CreateSessionSubset: the expression's members, kept under a new name until deleted.</summary>
    private Result CreateSessionSubset(DimensionDef dim, string body)
    {
        var expression = JObject.Parse(body)["Subset"]?["Expression"]?.ToString() ?? throw new BadRequest("A subset expression is needed.");
        var parser = new MdxParser(this, expression);
        var set = parser.Set();
        parser.End();
        if (set.Any(t => t.Count != 1 || t[0].Dim != dim)) throw new BadRequest($"The expression must give members of '{dim.Name}'.");
        var name = Guid.NewGuid().ToString("N");
        _sessionSubsets[name] = (dim, set.Select(t => t[0].Element).ToList());
        return Created(new JObject { ["Name"] = name, ["Expression"] = expression });
    }
}
