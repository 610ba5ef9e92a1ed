// Stand-in for Aspose.Cells: the formula evaluator (no served package lets a custom engine take part in its
// evaluation). A recursive-descent parser for the A1 formula language and the ordinary Excel functions the
// report workbooks use; each function call is first offered to the caller's AbstractCalculationEngine.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    internal sealed class Err
    {
        public readonly string Text;
        private Err(string t) { Text = t; }
        public static readonly Err Value = new("#VALUE!"), Ref = new("#REF!"), Name = new("#NAME?"), Div0 = new("#DIV/0!"), Num = new("#NUM!"), NA = new("#N/A"), Null = new("#NULL!");
        public static Err Of(string s) => s switch { "#REF!" => Ref, "#NAME?" => Name, "#DIV/0!" => Div0, "#NUM!" => Num, "#N/A" => NA, "#NULL!" => Null, _ => Value };
        public override string ToString() => Text;
    }

    internal sealed class UnknownFunctionException : Exception
    {
        public UnknownFunctionException(string name) : base($"Function {name} is not known") { }
    }

    internal sealed class RefVal
    {
        public Worksheet Sheet; public int R1, C1, R2, C2;
        public int Rows => R2 - R1 + 1; public int Cols => C2 - C1 + 1;
    }

    internal sealed class Evaluator
    {
        private readonly Workbook _book;
        private readonly CalculationOptions _options;
        private readonly Dictionary<(Worksheet, long), byte> _state = new();
        private static readonly Dictionary<string, Node> ParseCache = new();
        private Cell _current;

        internal Evaluator(Workbook book, CalculationOptions options) { _book = book; _options = options ?? new CalculationOptions(); }

        internal void CalculateAll(Worksheet only, bool arrayFormulasOnly = false)
        {
            foreach (var ws in _book.Worksheets)
            {
                if (only != null && ws != only) continue;
                foreach (var x in ws.X.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula && (!arrayFormulasOnly || c.HasArrayFormula)).ToList())
                    Calc(ws, x.Address.RowNumber - 1, x.Address.ColumnNumber - 1);
            }
        }

        private void Calc(Worksheet ws, int r, int c)
        {
            var key = (ws, ws.KeyOf(r, c));
            if (_state.TryGetValue(key, out var st)) return; // done, or a circular reference being calculated
            _state[key] = 1;
            var monitor = _options.CalculationMonitor;
            monitor?.BeforeCalculate(ws.Index, r, c);
            if (monitor?.InterruptMessage != null) throw new CellsException(ExceptionType.Formula, "Calculation interrupted: " + monitor.InterruptMessage);
            var cell = ws.Cells[r, c];
            var previous = _current;
            _current = cell;
            object result;
            try
            {
                var v = Eval(Parse(cell.X.FormulaA1), cell);
                result = Output(v is RefVal rv ? Scalar(rv) : v);
            }
            catch (CellsException) { throw; }
            catch (Exception e) when (e is FormatException || e is UnknownFunctionException)
            {
                // A formula this evaluator cannot read, or a function it does not know and no engine answered,
                // keeps the result stored in the file; without one it shows the error Excel would.
                var cached = Values.FromXL(cell.X.CachedValue);
                result = cached ?? (e is FormatException ? Err.Value.Text : Err.Name.Text);
            }
            catch (Exception) when (_options.IgnoreError) { result = Err.Value.Text; }
            finally { _current = previous; }
            ws.Results[ws.KeyOf(r, c)] = result;
            _state[key] = 2;
            monitor?.AfterCalculate(ws.Index, r, c);
        }

        private static object Output(object v) => v switch { Err e => e.Text, object[,] a => Output(a.Length == 0 ? null : a[0, 0]), _ => v };

        private object CellValue(Worksheet ws, int r, int c)
        {
            var x = ws.X.Cell(r + 1, c + 1);
            if (x.HasFormula)
            {
                Calc(ws, r, c);
                ws.Results.TryGetValue(ws.KeyOf(r, c), out var v);
                return v is string s && Values.IsError(s) ? Err.Of(s) : v;
            }
            var val = Values.FromXL(x.Value);
            return val is string t && x.Value.IsError ? Err.Of(t) : val;
        }

        /// <summary>Value handed to a custom engine for one argument.</summary>
        internal object ParamValue(Node n, Cell cell)
        {
            var v = Eval(n, cell);
            return v switch
            {
                RefVal r => new ReferredArea(r.Sheet, r.R1, r.C1, r.R2, r.C2),
                object[,] a => Enumerable.Range(0, a.GetLength(0)).Select(i => Enumerable.Range(0, a.GetLength(1)).Select(j => Output(a[i, j])).ToArray()).ToArray(),
                Err e => e.Text,
                _ => v
            };
        }

        internal static IEnumerable<ReferredArea> References(Cell cell)
        {
            if (!cell.IsFormula) yield break;
            var ev = new Evaluator(cell.Worksheet.Workbook, null);
            foreach (var n in Walk(Parse(cell.X.FormulaA1)))
                if (n.Kind == K.Ref && ev.Resolve(n, cell) is RefVal r) yield return new ReferredArea(r.Sheet, r.R1, r.C1, r.R2, r.C2);
        }

        private static IEnumerable<Node> Walk(Node n)
        {
            yield return n;
            foreach (var a in n.Args ?? Array.Empty<Node>()) foreach (var m in Walk(a)) yield return m;
        }

        /// <summary>Moves the relative references of a formula by the given rows and columns.</summary>
        internal static string ShiftFormula(string formula, int rows, int cols) =>
            Regex.Replace(formula, @"(?<![A-Za-z_\d""!.])(\$?)([A-Z]{1,3})(\$?)(\d+)(?![\d(A-Za-z_])", m =>
                m.Groups[1].Value + (m.Groups[1].Value == "$" ? m.Groups[2].Value : CellsHelper.ColumnIndexToName(CellsHelper.ColumnNameToIndex(m.Groups[2].Value) + cols))
                + m.Groups[3].Value + (m.Groups[3].Value == "$" ? m.Groups[4].Value : (int.Parse(m.Groups[4].Value) + rows).ToString()));

        // ---------------- parsing ----------------
        internal enum K { Num, Str, Bool, Err, Ref, Name, Func, Unary, Binary, Percent, Array }

        internal sealed class Node
        {
            public K Kind; public object Value; public string Op; public Node[] Args; public string Text;
            public string Sheet; public int R1, C1, R2, C2; // for references (R2/C2 = -1 for one cell)
        }

        /// <summary>
        /// Only A1 text is read. Each of these raises FormatException, so Calc keeps the value
        /// cached in the file, where Excel calculates them: structured table references such as
        /// Table1[Col], the space intersection operator, a union in parentheses such as (A1,B1),
        /// and a range whose end is a function, such as A1:INDEX(...).
        /// </summary>
        internal static Node Parse(string formula)
        {
            formula = formula ?? "";
            if (formula.StartsWith("=")) formula = formula.Substring(1);
            lock (ParseCache)
                if (ParseCache.TryGetValue(formula, out var cached)) return cached;
            var p = new Parser(formula);
            var node = p.ParseFormula();
            lock (ParseCache) ParseCache[formula] = node;
            return node;
        }

        private sealed class Parser
        {
            private readonly string _s; private int _i;
            public Parser(string s) { _s = s; }

            public Node ParseFormula()
            {
                var n = Compare();
                Ws();
                if (_i < _s.Length) throw new FormatException($"Unexpected '{_s[_i]}' in formula '{_s}'");
                return n;
            }

            private void Ws() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
            private bool Eat(string t) { Ws(); if (string.CompareOrdinal(_s, _i, t, 0, t.Length) == 0) { _i += t.Length; return true; } return false; }

            private Node Compare()
            {
                var l = Concat();
                while (true)
                {
                    Ws();
                    string op = null;
                    foreach (var o in new[] { "<>", "<=", ">=", "=", "<", ">" }) if (Eat(o)) { op = o; break; }
                    if (op == null) return l;
                    l = new Node { Kind = K.Binary, Op = op, Args = new[] { l, Concat() } };
                }
            }
            private Node Concat() { var l = Add(); while (Eat("&")) l = new Node { Kind = K.Binary, Op = "&", Args = new[] { l, Add() } }; return l; }
            private Node Add()
            {
                var l = Mul();
                while (true) { if (Eat("+")) l = Bin("+", l, Mul()); else if (Eat("-")) l = Bin("-", l, Mul()); else return l; }
            }
            private Node Mul()
            {
                var l = Pow();
                while (true) { if (Eat("*")) l = Bin("*", l, Pow()); else if (Eat("/")) l = Bin("/", l, Pow()); else return l; }
            }
            private Node Pow() { var l = Unary(); while (Eat("^")) l = Bin("^", l, Unary()); return l; }
            private static Node Bin(string op, Node a, Node b) => new Node { Kind = K.Binary, Op = op, Args = new[] { a, b } };
            private Node Unary()
            {
                if (Eat("-")) return new Node { Kind = K.Unary, Op = "-", Args = new[] { Unary() } };
                if (Eat("+")) return Unary();
                var n = Primary();
                while (Eat("%")) n = new Node { Kind = K.Percent, Args = new[] { n } };
                return n;
            }

            private static readonly Regex CellRx = new(@"\G\$?([A-Za-z]{1,3})\$?(\d{1,7})(?![A-Za-z0-9_(.])", RegexOptions.Compiled);
            private static readonly Regex ColRx = new(@"\G\$?([A-Za-z]{1,3}):\$?([A-Za-z]{1,3})(?![A-Za-z0-9_(])", RegexOptions.Compiled);
            private static readonly Regex RowRx = new(@"\G\$?(\d{1,7}):\$?(\d{1,7})(?![\d.])", RegexOptions.Compiled);
            private static readonly Regex NameRx = new(@"\G[A-Za-z_\\][A-Za-z0-9_.\\]*", RegexOptions.Compiled);
            private static readonly Regex NumRx = new(@"\G(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?", RegexOptions.Compiled);

            private Node Primary()
            {
                Ws();
                if (_i >= _s.Length) throw new FormatException($"Unexpected end of formula '{_s}'");
                int start = _i;
                char ch = _s[_i];
                if (ch == '(') { _i++; var n = Compare(); if (!Eat(")")) throw new FormatException("Missing )"); return n; }
                if (ch == '"')
                {
                    var sb = new StringBuilder(); _i++;
                    while (true)
                    {
                        if (_i >= _s.Length) throw new FormatException("Unclosed string");
                        if (_s[_i] == '"') { if (_i + 1 < _s.Length && _s[_i + 1] == '"') { sb.Append('"'); _i += 2; continue; } _i++; break; }
                        sb.Append(_s[_i++]);
                    }
                    return new Node { Kind = K.Str, Value = sb.ToString(), Text = _s.Substring(start, _i - start) };
                }
                if (ch == '#')
                {
                    foreach (var e in Values.Errors) if (string.CompareOrdinal(_s, _i, e, 0, e.Length) == 0) { _i += e.Length; return new Node { Kind = K.Err, Value = Err.Of(e), Text = e }; }
                    throw new FormatException("Unknown error literal");
                }
                if (ch == '{') return ArrayConst(start);
                var num = NumRx.Match(_s, _i);
                if (num.Success && !RowRx.Match(_s, _i).Success)
                {
                    _i += num.Length;
                    return new Node { Kind = K.Num, Value = double.Parse(num.Value, CultureInfo.InvariantCulture), Text = num.Value };
                }
                string sheet = null;
                if (ch == '\'')
                {
                    var sb = new StringBuilder(); _i++;
                    while (true)
                    {
                        if (_i >= _s.Length) throw new FormatException("Unclosed sheet name");
                        if (_s[_i] == '\'') { if (_i + 1 < _s.Length && _s[_i + 1] == '\'') { sb.Append('\''); _i += 2; continue; } _i++; break; }
                        sb.Append(_s[_i++]);
                    }
                    if (!Eat("!")) throw new FormatException("Expected ! after sheet name");
                    sheet = sb.ToString();
                }
                else
                {
                    var m = Regex.Match(_s.Substring(_i), @"^([A-Za-z_][A-Za-z0-9_. ]*?|\d+[A-Za-z_][A-Za-z0-9_.]*)!");
                    if (m.Success && !m.Groups[1].Value.Contains(' ')) { sheet = m.Groups[1].Value; _i += m.Length; }
                }
                var refNode = Reference(sheet, start);
                if (refNode != null) return refNode;
                var name = NameRx.Match(_s, _i);
                if (!name.Success) throw new FormatException($"Unexpected '{ch}' in formula '{_s}'");
                _i += name.Length;
                Ws();
                if (sheet == null && _i < _s.Length && _s[_i] == '(')
                {
                    _i++;
                    var args = new List<Node>();
                    Ws();
                    if (!Eat(")"))
                    {
                        while (true)
                        {
                            Ws();
                            int argStart = _i;
                            Node a = (_i < _s.Length && (_s[_i] == ',' || _s[_i] == ')')) ? new Node { Kind = K.Str, Value = null, Text = "" } : Compare();
                            a.Text ??= _s.Substring(argStart, _i - argStart).Trim();
                            args.Add(a);
                            if (Eat(",")) continue;
                            if (Eat(")")) break;
                            throw new FormatException($"Expected , or ) in formula '{_s}'");
                        }
                    }
                    return new Node { Kind = K.Func, Value = name.Value, Args = args.ToArray(), Text = _s.Substring(start, _i - start) };
                }
                var upper = name.Value.ToUpperInvariant();
                if (sheet == null && (upper == "TRUE" || upper == "FALSE")) return new Node { Kind = K.Bool, Value = upper == "TRUE", Text = name.Value };
                return new Node { Kind = K.Name, Value = name.Value, Sheet = sheet, Text = _s.Substring(start, _i - start) };
            }

            private Node Reference(string sheet, int start)
            {
                int r1, c1, r2 = -1, c2 = -1;
                var col = ColRx.Match(_s, _i);
                var row = RowRx.Match(_s, _i);
                var cell = CellRx.Match(_s, _i);
                if (cell.Success)
                {
                    _i += cell.Length;
                    c1 = CellsHelper.ColumnNameToIndex(cell.Groups[1].Value); r1 = int.Parse(cell.Groups[2].Value) - 1;
                    int save = _i;
                    if (_i < _s.Length && _s[_i] == ':')
                    {
                        var m2 = CellRx.Match(_s, _i + 1);
                        if (m2.Success) { _i += 1 + m2.Length; c2 = CellsHelper.ColumnNameToIndex(m2.Groups[1].Value); r2 = int.Parse(m2.Groups[2].Value) - 1; }
                        else _i = save;
                    }
                }
                else if (col.Success) { _i += col.Length; r1 = 0; r2 = 1048575; c1 = CellsHelper.ColumnNameToIndex(col.Groups[1].Value); c2 = CellsHelper.ColumnNameToIndex(col.Groups[2].Value); }
                else if (row.Success && (sheet != null || true)) { _i += row.Length; c1 = 0; c2 = 16383; r1 = int.Parse(row.Groups[1].Value) - 1; r2 = int.Parse(row.Groups[2].Value) - 1; }
                else if (string.CompareOrdinal(_s, _i, "#REF!", 0, 5) == 0 && sheet != null) { _i += 5; return new Node { Kind = K.Err, Value = Err.Ref, Text = _s.Substring(start, _i - start) }; }
                else return null;
                return new Node { Kind = K.Ref, Sheet = sheet, R1 = r1, C1 = c1, R2 = r2, C2 = c2, Text = _s.Substring(start, _i - start) };
            }

            private Node ArrayConst(int start)
            {
                _i++;
                var rows = new List<List<object>> { new() };
                while (true)
                {
                    var n = Unary();
                    object v = n.Kind == K.Unary ? -(double)n.Args[0].Value : n.Value;
                    rows[^1].Add(v);
                    if (Eat(",")) continue;
                    if (Eat(";")) { rows.Add(new()); continue; }
                    if (Eat("}")) break;
                    throw new FormatException("Bad array constant");
                }
                var a = new object[rows.Count, rows.Max(r => r.Count)];
                for (int i = 0; i < rows.Count; i++) for (int j = 0; j < rows[i].Count; j++) a[i, j] = rows[i][j];
                return new Node { Kind = K.Array, Value = a, Text = _s.Substring(start, _i - start) };
            }
        }

        // ---------------- evaluation ----------------
        internal object Eval(Node n, Cell cell)
        {
            switch (n.Kind)
            {
                case K.Num: case K.Str: case K.Bool: case K.Err: case K.Array: return n.Value;
                case K.Ref: case K.Name: return Resolve(n, cell);
                case K.Percent: { var v = Num(Scalar(Eval(n.Args[0], cell))); return v is double d ? d / 100 : v; }
                case K.Unary: { var v = Num(Scalar(Eval(n.Args[0], cell))); return v is double d ? -d : v; }
                case K.Binary: return Binary(n.Op, Scalar(Eval(n.Args[0], cell)), Scalar(Eval(n.Args[1], cell)));
                case K.Func: return Call(n, cell);
            }
            return Err.Value;
        }

        internal object Resolve(Node n, Cell cell)
        {
            var ws = n.Sheet == null ? cell?.Worksheet : _book.Worksheets[n.Sheet];
            if (ws == null) return Err.Ref;
            if (n.Kind == K.Ref)
                return new RefVal { Sheet = ws, R1 = n.R1, C1 = n.C1, R2 = n.R2 < 0 ? n.R1 : Math.Max(n.R1, n.R2), C2 = n.C2 < 0 ? n.C1 : Math.Max(n.C1, n.C2) };
            var name = (string)n.Value;
            IXLDefinedName dn = null;
            if (!ws.X.DefinedNames.TryGetValue(name, out dn) && n.Sheet == null) _book.X.DefinedNames.TryGetValue(name, out dn);
            if (dn == null) return Err.Name;
            var refersTo = dn.RefersTo;
            var target = Parse(refersTo);
            if (target.Kind == K.Ref || target.Kind == K.Name && target != n) return Eval(target, cell);
            return Eval(target, cell);
        }

        private object Scalar(object v)
        {
            if (v is RefVal r)
            {
                if (r.Rows == 1 && r.Cols == 1) return Blank0(CellValue(r.Sheet, r.R1, r.C1));
                // implicit intersection with the calculating cell's row or column
                if (_current != null && r.Cols == 1 && _current.Row >= r.R1 && _current.Row <= r.R2) return Blank0(CellValue(r.Sheet, _current.Row, r.C1));
                if (_current != null && r.Rows == 1 && _current.Column >= r.C1 && _current.Column <= r.C2) return Blank0(CellValue(r.Sheet, r.R1, _current.Column));
                return Err.Value;
            }
            if (v is object[,] a) return a.Length == 0 ? Err.Value : a[0, 0];
            return v;
        }
        private static object Blank0(object v) => v;

        private static object Num(object v) => v switch
        {
            null => 0d,
            double d => d,
            bool b => b ? 1d : 0d,
            DateTime dt => dt.ToOADate(),
            Err e => e,
            string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : Err.Value,
            IConvertible c => Convert.ToDouble(c, CultureInfo.InvariantCulture),
            _ => Err.Value
        };

        private static string Str(object v) => v switch
        {
            null => "",
            bool b => b ? "TRUE" : "FALSE",
            double d => d.ToString("G15", CultureInfo.InvariantCulture),
            DateTime dt => dt.ToOADate().ToString("G15", CultureInfo.InvariantCulture),
            Err e => e.Text,
            _ => Convert.ToString(v, CultureInfo.InvariantCulture)
        };

        private static object Binary(string op, object a, object b)
        {
            if (op == "&") { if (a is Err ea) return ea; if (b is Err eb) return eb; return Str(a) + Str(b); }
            if (a is Err e1) return e1;
            if (b is Err e2) return e2;
            if (op is "=" or "<>" or "<" or ">" or "<=" or ">=")
            {
                int c = CompareValues(a, b);
                return op switch { "=" => c == 0, "<>" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 };
            }
            var x = Num(a); var y = Num(b);
            if (x is Err ex) return ex;
            if (y is Err ey) return ey;
            double l = (double)x, r = (double)y;
            switch (op)
            {
                case "+": return l + r;
                case "-": return l - r;
                case "*": return l * r;
                case "/": return r == 0 ? Err.Div0 : l / r;
                // Math.Pow(0, 0) is 1, so 0^0 gives 1 here, where Excel gives #NUM!.
                case "^": { var p = Math.Pow(l, r); return double.IsNaN(p) || double.IsInfinity(p) ? Err.Num : p; }
            }
            return Err.Value;
        }

        /// <summary>Excel order: numbers &lt; text &lt; logicals; text compares without case; blank equals 0 or "".</summary>
        internal static int CompareValues(object a, object b)
        {
            if (a == null) a = b is string ? "" : b is bool ? false : 0d;
            if (b == null) b = a is string ? "" : a is bool ? false : 0d;
            if (a is DateTime da) a = da.ToOADate();
            if (b is DateTime db) b = db.ToOADate();
            int Rank(object v) => v is bool ? 2 : v is string ? 1 : 0;
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            if (ra == 1) return string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
            if (ra == 2) return ((bool)a).CompareTo((bool)b);
            return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
        }

        private object Call(Node n, Cell cell)
        {
            var name = (string)n.Value;
            var builtin = name.StartsWith("_xlfn.", StringComparison.OrdinalIgnoreCase) ? name.Substring(6) : name;
            if (builtin.StartsWith("_xlws.", StringComparison.OrdinalIgnoreCase)) builtin = builtin.Substring(6);
            builtin = builtin.ToUpperInvariant();
            bool isBuiltin = Functions.ContainsKey(builtin);
            var engine = _options.CustomEngine;
            if (engine != null && (!isBuiltin || engine.ProcessBuiltInFunctions))
            {
                var data = new CalculationData(this, name, n.Args, cell);
                engine.Calculate(data);
                if (data.HasValue) return FromEngine(data.CalculatedValue);
            }
            if (!isBuiltin) throw new UnknownFunctionException(name);
            return Functions[builtin](this, n.Args, cell);
        }

        private static object FromEngine(object v) => v switch
        {
            string s when Values.IsError(s) => Err.Of(s),
            int or long or float or decimal or short => Convert.ToDouble(v, CultureInfo.InvariantCulture),
            ReferredArea ra when ra.Sheet != null => new RefVal { Sheet = ra.Sheet, R1 = ra.StartRow, C1 = ra.StartColumn, R2 = ra.EndRow, C2 = ra.EndColumn },
            _ => v
        };

        // ---------------- built-in functions ----------------
        private delegate object Fn(Evaluator ev, Node[] args, Cell cell);

        /// <summary>Every value of the arguments, ranges and arrays flattened; cell text and blanks kept as they are.</summary>
        private IEnumerable<(object v, bool fromRange)> Flatten(Node[] args, Cell cell)
        {
            foreach (var a in args)
            {
                var v = Eval(a, cell);
                if (v is RefVal r)
                {
                    var used = r.Sheet.X.LastCellUsed(XLCellsUsedOptions.Contents);
                    int maxR = Math.Min(r.R2, (used?.Address.RowNumber ?? 0) - 1), maxC = Math.Min(r.C2, (used?.Address.ColumnNumber ?? 0) - 1);
                    for (int i = r.R1; i <= maxR; i++) for (int j = r.C1; j <= maxC; j++) yield return (CellValue(r.Sheet, i, j), true);
                }
                else if (v is object[,] arr) { foreach (var x in arr) yield return (x, true); }
                else yield return (v, false);
            }
        }

        private IEnumerable<object> Numbers(Node[] args, Cell cell, out Err error)
        {
            var list = new List<object>(); error = null;
            foreach (var (v, fromRange) in Flatten(args, cell))
            {
                if (v is Err e) { error = e; return list; }
                if (v is double || v is DateTime) list.Add(Num(v));
                else if (!fromRange && (v is bool || v is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out _))) list.Add(Num(v));
                else if (!fromRange && v is string) { error = Err.Value; return list; }
            }
            return list;
        }

        private static object Agg(Evaluator ev, Node[] a, Cell c, Func<List<double>, object> f)
        {
            var nums = ev.Numbers(a, c, out var err);
            return err ?? f(nums.Cast<double>().ToList());
        }

        private object Arg(Node[] a, int i, Cell c) => i < a.Length ? Scalar(Eval(a[i], c)) : null;
        private object ArgNum(Node[] a, int i, Cell c, double dflt = 0) => i < a.Length && !(a[i].Kind == K.Str && a[i].Value == null) ? Num(Arg(a, i, c)) : dflt;
        private string ArgStr(Node[] a, int i, Cell c) => Str(Arg(a, i, c));
        private static bool Truth(object v) => v switch { bool b => b, double d => d != 0, string s => s.Equals("TRUE", StringComparison.OrdinalIgnoreCase), null => false, _ => false };

        private static object WithNum(object v, Func<double, object> f) => v is Err e ? e : v is double d ? f(d) : Err.Value;
        private static object WithNum2(object v, object w, Func<double, double, object> f) => v is Err e ? e : w is Err e2 ? e2 : f((double)v, (double)w);

        private object[,] Grid(object v)
        {
            if (v is RefVal r)
            {
                var g = new object[r.Rows, r.Cols];
                for (int i = 0; i < r.Rows; i++) for (int j = 0; j < r.Cols; j++) g[i, j] = CellValue(r.Sheet, r.R1 + i, r.C1 + j);
                return g;
            }
            if (v is object[,] a) return a;
            return new object[,] { { v } };
        }

        private int Match(object key, object[] list, int mode)
        {
            if (mode == 0)
            {
                // A tilde does not escape * or ? here, as in Criterion, unlike Excel's MATCH and
                // VLOOKUP.
                if (key is string ks && (ks.Contains('*') || ks.Contains('?')))
                {
                    var rx = new Regex("^" + Regex.Escape(ks).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
                    for (int i = 0; i < list.Length; i++) if (list[i] is string s && rx.IsMatch(s)) return i;
                    return -1;
                }
                for (int i = 0; i < list.Length; i++) if (list[i] != null && SameKind(key, list[i]) && CompareValues(key, list[i]) == 0) return i;
                return -1;
            }
            int found = -1;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null || !SameKind(key, list[i])) continue;
                int c = CompareValues(list[i], key);
                if (mode > 0 ? c <= 0 : c >= 0) found = i; else break;
            }
            return found;
        }
        private static bool SameKind(object a, object b) => (a is string) == (b is string) && (a is bool) == (b is bool);

        /// <summary>
        /// Differences from Excel: EXACT compares the text of error values instead of returning the
        /// error. LEFT, RIGHT and REPT give empty text for a negative count instead of #VALUE!.
        /// POWER can return NaN where ^ gives #NUM!. AND and OR over only blanks give TRUE and
        /// FALSE instead of #VALUE!. DATE takes a year below 1900 as it stands instead of adding
        /// 1900 to it. DATE, YEAR, MONTH and DAY use OLE Automation dates, which are one day off
        /// Excel serials before 1 March 1900.
        /// </summary>
        private static readonly Dictionary<string, Fn> Functions = new()
        {
            ["SUM"] = (ev, a, c) => Agg(ev, a, c, l => l.Sum()),
            ["AVERAGE"] = (ev, a, c) => Agg(ev, a, c, l => l.Count == 0 ? Err.Div0 : l.Average()),
            ["MIN"] = (ev, a, c) => Agg(ev, a, c, l => l.Count == 0 ? 0d : l.Min()),
            ["MAX"] = (ev, a, c) => Agg(ev, a, c, l => l.Count == 0 ? 0d : l.Max()),
            ["PRODUCT"] = (ev, a, c) => Agg(ev, a, c, l => l.Aggregate(1d, (x, y) => x * y)),
            ["COUNT"] = (ev, a, c) => (double)ev.Flatten(a, c).Count(t => t.v is double || t.v is DateTime || !t.fromRange && t.v is bool),
            ["COUNTA"] = (ev, a, c) => (double)ev.Flatten(a, c).Count(t => t.v != null && !(t.v is string s && s.Length == 0 && t.fromRange)),
            ["COUNTBLANK"] = (ev, a, c) => { var g = ev.Grid(ev.Eval(a[0], c)); return (double)g.Cast<object>().Count(v => v == null || v is string s && s.Length == 0); },
            ["IF"] = (ev, a, c) => { var t = ev.Arg(a, 0, c); if (t is Err e) return e; return Truth(t) ? (a.Length > 1 ? ev.Eval(a[1], c) : true) : (a.Length > 2 ? ev.Eval(a[2], c) : false); },
            ["IFERROR"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err ? ev.Eval(a[1], c) : v; },
            ["IFNA"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v == Err.NA ? ev.Eval(a[1], c) : v; },
            ["AND"] = (ev, a, c) => { var l = ev.Flatten(a, c).Where(t => t.v != null).ToList(); var e = l.Select(t => t.v).OfType<Err>().FirstOrDefault(); return e ?? (object)l.All(t => Truth(t.v)); },
            ["OR"] = (ev, a, c) => { var l = ev.Flatten(a, c).Where(t => t.v != null).ToList(); var e = l.Select(t => t.v).OfType<Err>().FirstOrDefault(); return e ?? (object)l.Any(t => Truth(t.v)); },
            ["NOT"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err e ? e : !Truth(v); },
            ["TRUE"] = (ev, a, c) => true,
            ["FALSE"] = (ev, a, c) => false,
            ["NA"] = (ev, a, c) => Err.NA,
            ["ABS"] = (ev, a, c) => WithNum(ev.ArgNum(a, 0, c), d => Math.Abs(d)),
            ["INT"] = (ev, a, c) => WithNum(ev.ArgNum(a, 0, c), d => Math.Floor(d)),
            ["SQRT"] = (ev, a, c) => WithNum(ev.ArgNum(a, 0, c), d => d < 0 ? Err.Num : Math.Sqrt(d)),
            ["SIGN"] = (ev, a, c) => WithNum(ev.ArgNum(a, 0, c), d => (double)Math.Sign(d)),
            ["ROUND"] = (ev, a, c) => WithNum2(ev.ArgNum(a, 0, c), ev.ArgNum(a, 1, c), (d, n) => Round(d, (int)n, MidpointRounding.AwayFromZero)),
            ["ROUNDUP"] = (ev, a, c) => WithNum2(ev.ArgNum(a, 0, c), ev.ArgNum(a, 1, c), (d, n) => Round(d, (int)n, MidpointRounding.AwayFromZero, 1)),
            ["ROUNDDOWN"] = (ev, a, c) => WithNum2(ev.ArgNum(a, 0, c), ev.ArgNum(a, 1, c), (d, n) => Round(d, (int)n, MidpointRounding.AwayFromZero, -1)),
            ["MOD"] = (ev, a, c) => WithNum2(ev.ArgNum(a, 0, c), ev.ArgNum(a, 1, c), (d, n) => n == 0 ? Err.Div0 : d - n * Math.Floor(d / n)),
            ["POWER"] = (ev, a, c) => WithNum2(ev.ArgNum(a, 0, c), ev.ArgNum(a, 1, c), (d, n) => Math.Pow(d, n)),
            ["CONCATENATE"] = (ev, a, c) => { var l = a.Select((x, i) => ev.Arg(a, i, c)).ToList(); return l.OfType<Err>().FirstOrDefault() ?? (object)string.Concat(l.Select(Str)); },
            ["CONCAT"] = (ev, a, c) => { var l = ev.Flatten(a, c).Select(t => t.v).ToList(); return l.OfType<Err>().FirstOrDefault() ?? (object)string.Concat(l.Select(Str)); },
            ["TEXTJOIN"] = (ev, a, c) =>
            {
                var sep = ev.ArgStr(a, 0, c); bool skip = Truth(ev.Arg(a, 1, c));
                var l = ev.Flatten(a.Skip(2).ToArray(), c).Select(t => t.v).ToList();
                return l.OfType<Err>().FirstOrDefault() ?? (object)string.Join(sep, l.Select(Str).Where(s => !skip || s.Length > 0));
            },
            ["LEN"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err e ? e : (double)Str(v).Length; },
            ["LEFT"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); if (v is Err e) return e; var s = Str(v); var n = ev.ArgNum(a, 1, c, 1); return n is double d ? s.Substring(0, Math.Min(s.Length, Math.Max(0, (int)d))) : n; },
            ["RIGHT"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); if (v is Err e) return e; var s = Str(v); var n = ev.ArgNum(a, 1, c, 1); return n is double d ? s.Substring(s.Length - Math.Min(s.Length, Math.Max(0, (int)d))) : n; },
            ["MID"] = (ev, a, c) =>
            {
                var v = ev.Arg(a, 0, c); if (v is Err e) return e; var s = Str(v);
                if (ev.ArgNum(a, 1, c) is not double st || ev.ArgNum(a, 2, c) is not double len || st < 1 || len < 0) return Err.Value;
                int from = (int)st - 1; return from >= s.Length ? "" : s.Substring(from, Math.Min((int)len, s.Length - from));
            },
            ["UPPER"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err e ? e : Str(v).ToUpperInvariant(); },
            ["LOWER"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err e ? e : Str(v).ToLowerInvariant(); },
            ["PROPER"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err e ? e : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Str(v).ToLowerInvariant()); },
            ["TRIM"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err e ? e : Regex.Replace(Str(v).Trim(' '), " +", " "); },
            ["EXACT"] = (ev, a, c) => ev.ArgStr(a, 0, c) == ev.ArgStr(a, 1, c),
            ["REPT"] = (ev, a, c) => { var s = ev.ArgStr(a, 0, c); return ev.ArgNum(a, 1, c) is double n ? string.Concat(Enumerable.Repeat(s, Math.Max(0, (int)n))) : Err.Value; },
            ["SUBSTITUTE"] = (ev, a, c) =>
            {
                var v = ev.Arg(a, 0, c); if (v is Err e) return e;
                string s = Str(v), old = ev.ArgStr(a, 1, c), nw = ev.ArgStr(a, 2, c);
                if (old.Length == 0) return s;
                if (a.Length < 4) return s.Replace(old, nw);
                if (ev.ArgNum(a, 3, c) is not double which) return Err.Value;
                int idx = -1; for (int k = 0; k < (int)which; k++) { idx = s.IndexOf(old, idx + 1, StringComparison.Ordinal); if (idx < 0) return s; }
                return s.Substring(0, idx) + nw + s.Substring(idx + old.Length);
            },
            ["FIND"] = (ev, a, c) => Find(ev, a, c, StringComparison.Ordinal),
            ["SEARCH"] = (ev, a, c) => Find(ev, a, c, StringComparison.OrdinalIgnoreCase),
            ["VALUE"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); return v is Err e ? e : v is double ? v : Num(Str(v).Trim()); },
            ["TEXT"] = (ev, a, c) => { var v = ev.Arg(a, 0, c); if (v is Err e) return e; var n = Num(v); return n is double d ? Values.Text(d, ev.ArgStr(a, 1, c)) : Str(v); },
            ["ISBLANK"] = (ev, a, c) => ev.Arg(a, 0, c) == null,
            ["ISERROR"] = (ev, a, c) => ev.Arg(a, 0, c) is Err,
            ["ISERR"] = (ev, a, c) => ev.Arg(a, 0, c) is Err e && e != Err.NA,
            ["ISNA"] = (ev, a, c) => ev.Arg(a, 0, c) == Err.NA,
            ["ISNUMBER"] = (ev, a, c) => ev.Arg(a, 0, c) is double or DateTime,
            ["ISTEXT"] = (ev, a, c) => ev.Arg(a, 0, c) is string,
            ["ISLOGICAL"] = (ev, a, c) => ev.Arg(a, 0, c) is bool,
            ["ROW"] = (ev, a, c) => a.Length == 0 ? c.Row + 1d : ev.Eval(a[0], c) is RefVal r ? r.R1 + 1d : Err.Value,
            ["COLUMN"] = (ev, a, c) => a.Length == 0 ? c.Column + 1d : ev.Eval(a[0], c) is RefVal r ? r.C1 + 1d : Err.Value,
            ["ROWS"] = (ev, a, c) => (double)ev.Grid(ev.Eval(a[0], c)).GetLength(0),
            ["COLUMNS"] = (ev, a, c) => (double)ev.Grid(ev.Eval(a[0], c)).GetLength(1),
            ["CHOOSE"] = (ev, a, c) => ev.ArgNum(a, 0, c) is double i && i >= 1 && i < a.Length ? ev.Eval(a[(int)i], c) : Err.Value,
            ["INDEX"] = (ev, a, c) =>
            {
                var src = ev.Eval(a[0], c);
                if (ev.ArgNum(a, 1, c) is not double rr || ev.ArgNum(a, 2, c) is not double cc) return Err.Value;
                int rows = src is RefVal rv ? rv.Rows : ev.Grid(src).GetLength(0), cols = src is RefVal rv2 ? rv2.Cols : ev.Grid(src).GetLength(1);
                if (a.Length < 3 && rows == 1) { cc = rr; rr = 1; }
                if (rr < 0 || cc < 0 || rr > rows || cc > cols) return Err.Ref;
                if (src is RefVal r)
                    return new RefVal { Sheet = r.Sheet, R1 = rr == 0 ? r.R1 : r.R1 + (int)rr - 1, R2 = rr == 0 ? r.R2 : r.R1 + (int)rr - 1, C1 = cc == 0 ? r.C1 : r.C1 + (int)cc - 1, C2 = cc == 0 ? r.C2 : r.C1 + (int)cc - 1 };
                return ev.Grid(src)[Math.Max(0, (int)rr - 1), Math.Max(0, (int)cc - 1)];
            },
            ["MATCH"] = (ev, a, c) =>
            {
                var key = ev.Arg(a, 0, c); if (key is Err e) return e;
                var g = ev.Grid(ev.Eval(a[1], c));
                var list = g.GetLength(0) == 1 ? Enumerable.Range(0, g.GetLength(1)).Select(j => g[0, j]).ToArray() : Enumerable.Range(0, g.GetLength(0)).Select(i => g[i, 0]).ToArray();
                var mode = ev.ArgNum(a, 2, c, 1);
                int idx = ev.Match(key, list, mode is double m ? Math.Sign(m) : 1);
                return idx < 0 ? Err.NA : idx + 1d;
            },
            ["VLOOKUP"] = (ev, a, c) => Lookup(ev, a, c, true),
            ["HLOOKUP"] = (ev, a, c) => Lookup(ev, a, c, false),
            ["OFFSET"] = (ev, a, c) =>
            {
                if (ev.Eval(a[0], c) is not RefVal r) return Err.Value;
                if (ev.ArgNum(a, 1, c) is not double dr || ev.ArgNum(a, 2, c) is not double dc) return Err.Value;
                var h = a.Length > 3 ? ev.ArgNum(a, 3, c, r.Rows) : (double)r.Rows; var w = a.Length > 4 ? ev.ArgNum(a, 4, c, r.Cols) : (double)r.Cols;
                if (h is not double hh || w is not double ww || r.R1 + dr < 0 || r.C1 + dc < 0) return Err.Ref;
                return new RefVal { Sheet = r.Sheet, R1 = r.R1 + (int)dr, C1 = r.C1 + (int)dc, R2 = r.R1 + (int)dr + (int)hh - 1, C2 = r.C1 + (int)dc + (int)ww - 1 };
            },
            ["INDIRECT"] = (ev, a, c) =>
            {
                // The optional second argument of INDIRECT is never read, so R1C1 text is not
                // understood as it is in Excel when FALSE is given there.
                var text = ev.ArgStr(a, 0, c);
                try { var n = Parse(text); return n.Kind is K.Ref or K.Name ? ev.Resolve(n, c) : Err.Ref; } catch (FormatException) { return Err.Ref; }
            },
            ["SUMIF"] = (ev, a, c) => CondAgg(ev, a, c, true),
            ["SUMIFS"] = (ev, a, c) => MultiCond(ev, a.Skip(1).ToArray(), c, ev.Grid(ev.Eval(a[0], c))),
            ["COUNTIFS"] = (ev, a, c) => MultiCond(ev, a, c, null),
            ["SUMPRODUCT"] = (ev, a, c) =>
            {
                var grids = a.Select(x => ev.Grid(ev.Eval(x, c))).ToList();
                if (grids.Any(g => g.GetLength(0) != grids[0].GetLength(0) || g.GetLength(1) != grids[0].GetLength(1))) return Err.Value;
                double total = 0;
                for (int i = 0; i < grids[0].GetLength(0); i++)
                    for (int j = 0; j < grids[0].GetLength(1); j++)
                        total += grids.Aggregate(1d, (p, g) => p * (g[i, j] is double d ? d : 0));
                return total;
            },
            ["COUNTIF"] = (ev, a, c) => CondAgg(ev, a, c, false),
            ["HYPERLINK"] = (ev, a, c) => a.Length > 1 ? ev.Arg(a, 1, c) : ev.Arg(a, 0, c),
            ["TODAY"] = (ev, a, c) => DateTime.Today.ToOADate(),
            ["NOW"] = (ev, a, c) => DateTime.Now.ToOADate(),
            ["DATE"] = (ev, a, c) => ev.ArgNum(a, 0, c) is double y && ev.ArgNum(a, 1, c) is double m && ev.ArgNum(a, 2, c) is double d
                ? new DateTime((int)y, 1, 1).AddMonths((int)m - 1).AddDays((int)d - 1).ToOADate() : Err.Value,
            ["YEAR"] = (ev, a, c) => WithNum(ev.ArgNum(a, 0, c), d => (double)DateTime.FromOADate(d).Year),
            ["MONTH"] = (ev, a, c) => WithNum(ev.ArgNum(a, 0, c), d => (double)DateTime.FromOADate(d).Month),
            ["DAY"] = (ev, a, c) => WithNum(ev.ArgNum(a, 0, c), d => (double)DateTime.FromOADate(d).Day),
        };

        private static double Round(double d, int digits, MidpointRounding mode, int direction = 0)
        {
            double f = Math.Pow(10, digits);
            if (direction > 0) return Math.Sign(d) * Math.Ceiling(Math.Round(Math.Abs(d) * f, 9)) / f;
            if (direction < 0) return Math.Sign(d) * Math.Floor(Math.Round(Math.Abs(d) * f, 9)) / f;
            return Math.Round(d * f, mode) / f;
        }

        private static object Find(Evaluator ev, Node[] a, Cell c, StringComparison cmp)
        {
            string what = ev.ArgStr(a, 0, c), within = ev.ArgStr(a, 1, c);
            if (ev.ArgNum(a, 2, c, 1) is not double start || start < 1 || start > within.Length + 1) return Err.Value;
            int i = within.IndexOf(what, (int)start - 1, cmp);
            return i < 0 ? Err.Value : i + 1d;
        }

        private static object Lookup(Evaluator ev, Node[] a, Cell c, bool vertical)
        {
            var key = ev.Arg(a, 0, c); if (key is Err e) return e;
            var g = ev.Grid(ev.Eval(a[1], c));
            if (ev.ArgNum(a, 2, c) is not double idx) return Err.Value;
            bool approx = a.Length < 4 || Truth(ev.Arg(a, 3, c));
            int n = vertical ? g.GetLength(0) : g.GetLength(1), width = vertical ? g.GetLength(1) : g.GetLength(0);
            if (idx < 1 || idx > width) return Err.Ref;
            var list = Enumerable.Range(0, n).Select(i => vertical ? g[i, 0] : g[0, i]).ToArray();
            int at = ev.Match(key, list, approx ? 1 : 0);
            if (at < 0) return Err.NA;
            return vertical ? g[at, (int)idx - 1] : g[(int)idx - 1, at];
        }

        private static object CondAgg(Evaluator ev, Node[] a, Cell c, bool sum)
        {
            var range = ev.Grid(ev.Eval(a[0], c));
            var crit = ev.Arg(a, 1, c);
            // A sum range smaller than the criteria range is not widened, so only its own cells
            // are summed. Excel extends it from its top-left cell to the criteria range's size:
            // SUMIF(A1:A3,"x",B1) sums B1:B3 in Excel but only B1 here.
            var sums = sum && a.Length > 2 ? ev.Grid(ev.Eval(a[2], c)) : range;
            Func<object, bool> test = Criterion(crit);
            double total = 0; int count = 0;
            for (int i = 0; i < range.GetLength(0); i++)
                for (int j = 0; j < range.GetLength(1); j++)
                    if (test(range[i, j]))
                    {
                        count++;
                        if (sum && i < sums.GetLength(0) && j < sums.GetLength(1) && sums[i, j] is double d) total += d;
                    }
            return sum ? total : (double)count;
        }

        /// <summary>Pairs of (range, criterion): counts the positions meeting all of them, or sums those of sumRange.</summary>
        private static object MultiCond(Evaluator ev, Node[] a, Cell c, object[,] sumRange)
        {
            var pairs = new List<(object[,] range, Func<object, bool> test)>();
            for (int k = 0; k + 1 < a.Length; k += 2) pairs.Add((ev.Grid(ev.Eval(a[k], c)), Criterion(ev.Arg(a, k + 1, c))));
            if (pairs.Count == 0) return Err.Value;
            // Criteria ranges of a different size from the sum range do not give #VALUE! as they
            // do in Excel's SUMIFS and COUNTIFS; positions outside a criteria range simply fail
            // the test.
            var shape = sumRange ?? pairs[0].range;
            double total = 0; int count = 0;
            for (int i = 0; i < shape.GetLength(0); i++)
                for (int j = 0; j < shape.GetLength(1); j++)
                    if (pairs.All(p => i < p.range.GetLength(0) && j < p.range.GetLength(1) && p.test(p.range[i, j])))
                    {
                        count++;
                        if (sumRange != null && sumRange[i, j] is double d) total += d;
                    }
            return sumRange != null ? total : (double)count;
        }

        private static Func<object, bool> Criterion(object crit)
        {
            if (crit is string s)
            {
                var m = Regex.Match(s, "^(<=|>=|<>|=|<|>)(.*)$");
                string op = m.Success ? m.Groups[1].Value : "=";
                string rest = m.Success ? m.Groups[2].Value : s;
                object target = double.TryParse(rest, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : rest;
                // Only the = form uses wildcards, and a tilde does not escape them. In Excel,
                // "<>a*" excludes text starting with a, and "~*" matches a literal asterisk. Here
                // the first compares against the text a*, and the second matches any text starting
                // with ~.
                if (op == "=" && target is string t && (t.Contains('*') || t.Contains('?')))
                {
                    var rx = new Regex("^" + Regex.Escape(t).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
                    return v => v is string vs && rx.IsMatch(vs);
                }
                return v =>
                {
                    if (v == null && !(op == "<>" || target is string ts && ts.Length == 0)) return false;
                    if (!SameKind(target, v ?? target) && op != "<>") return false;
                    int c = CompareValues(v, target);
                    return op switch { "=" => c == 0, "<>" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 };
                };
            }
            return v => v != null && SameKind(crit, v) && CompareValues(v, crit) == 0;
        }
    }
}
