// Stand-in for SQL Server, its query side: parses a T-SQL batch with ScriptDom and runs each
// statement on SQLite, turning the T-SQL forms that the journal code sends into SQLite's:
// TOP n (as LIMIT), + on strings (as ||), N'...' literals, getdate() and friends, isnull, len,
// scope_identity()/@@identity, UPDATE ... FROM ... JOIN and DELETE t FROM t JOIN ... (matched rows
// first, then written by rowid), qualified SET columns, INSERT without INTO, and CREATE TABLE with
// IDENTITY, (max) types and text compared without case. Bracketed names, INTERSECT, UNION ALL,
// NOT IN and derived tables are SQLite's as they stand. A statement of another kind is refused as
// SQL Server refuses what it can't run: with an error.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer;

/// <summary>What a statement gave: a result set (Columns and Rows) or a count of rows written.</summary>
public sealed class StatementResult
{
    public List<(string Name, string Type)>? Columns;
    public List<object?[]> Rows = new();
    public int RowsAffected = -1;
    public bool IsQuery => Columns != null;
    /// <summary>Begin, commit or rollback: the transaction change the client is told of.</summary>
    public string? TransactionChange;
}

/// <summary>An error as SQL Server reports it: number, severity and message.</summary>
public sealed class SqlError(int number, string message, byte severity = 16) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
}

/// <summary>One session's SQLite connection, with its open transaction.</summary>
public sealed class TSqlRunner : IDisposable
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    private readonly SqliteConnection _db;
    public bool InTransaction { get; private set; }

    public TSqlRunner(string databaseFile)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile, DefaultTimeout = 30 }.ToString());
        _db.Open();
        Exec("PRAGMA journal_mode=WAL");
    }

    public void Dispose()
    {
        if (InTransaction) Rollback();
        _db.Dispose();
    }

    public void Begin() { if (!InTransaction) { Exec("BEGIN IMMEDIATE"); InTransaction = true; } }
    public void Commit() { if (InTransaction) { InTransaction = false; Exec("COMMIT"); } }
    public void Rollback() { if (InTransaction) { InTransaction = false; Exec("ROLLBACK"); } }

    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs a batch: each statement's result in turn. Parameters are keyed by name with the @;
    /// stringParameters names those of a character type (so + on them joins strings).
    /// </summary>
    public List<StatementResult> Run(string batch, IReadOnlyDictionary<string, object?> parameters, ISet<string>? stringParameters = null)
    {
        var parser = new TSql170Parser(true);
        var fragment = parser.Parse(new StringReader(batch), out var errors);
        if (errors.Count > 0)
            throw new SqlError(102, $"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}", 15);
        var results = new List<StatementResult>();
        foreach (var b in ((TSqlScript)fragment).Batches)
            foreach (var statement in b.Statements)
                results.Add(RunStatement(statement, parameters, stringParameters ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
        return results;
    }

    private StatementResult RunStatement(TSqlStatement statement, IReadOnlyDictionary<string, object?> parameters, ISet<string> stringParameters)
    {
        var sql = new SqliteText(statement.ScriptTokenStream, stringParameters);
        statement.Accept(sql);
        try
        {
            switch (statement)
            {
                case SelectStatement select when select.Into == null:
                    return Query(sql.Text(statement), parameters);
                case InsertStatement insert:
                    {
                        var spec = insert.InsertSpecification;
                        var columns = spec.Columns.Count > 0 ? " (" + string.Join(", ", spec.Columns.Select(c => sql.Text(c))) + ")" : "";
                        return NonQuery("INSERT INTO " + sql.Text(spec.Target) + columns + " " + sql.Text(spec.InsertSource), parameters);
                    }
                case UpdateStatement update:
                    return Update(update.UpdateSpecification, sql, parameters);
                case DeleteStatement delete:
                    return Delete(delete.DeleteSpecification, sql, parameters);
                case CreateTableStatement or CreateIndexStatement:
                    return NonQuery(sql.Text(statement), parameters);
                case BeginTransactionStatement:
                    Begin();
                    return new StatementResult { TransactionChange = "begin" };
                case CommitTransactionStatement:
                    Commit();
                    return new StatementResult { TransactionChange = "commit" };
                case RollbackTransactionStatement:
                    Rollback();
                    return new StatementResult { TransactionChange = "rollback" };
                case PredicateSetStatement or SetTransactionIsolationLevelStatement or UseStatement:
                    return new StatementResult();
                default:
                    throw new SqlError(40000, $"The SQL Server stand-in does not run {statement.GetType().Name.Replace("Statement", "")} statements.");
            }
        }
        catch (SqliteException ex)
        {
            throw Translate(ex);
        }
    }

    /// <summary>SQLite's failure as the SQL Server error of the same cause.</summary>
    private static SqlError Translate(SqliteException ex)
    {
        var message = ex.Message;
        if (message.Contains("UNIQUE constraint failed")) return new SqlError(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key: " + message, 14);
        if (message.Contains("NOT NULL constraint failed")) return new SqlError(515, "Cannot insert the value NULL into column; column does not allow nulls: " + message);
        if (message.Contains("FOREIGN KEY constraint failed")) return new SqlError(547, "The statement conflicted with a FOREIGN KEY or REFERENCE constraint: " + message);
        if (message.Contains("no such table")) return new SqlError(208, "Invalid object name: " + message);
        if (message.Contains("no such column")) return new SqlError(207, "Invalid column name: " + message);
        return new SqlError(50000, message);
    }

    private SqliteCommand Command(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            if (sql.Contains(name, StringComparison.OrdinalIgnoreCase))
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private StatementResult NonQuery(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        using var cmd = Command(sql, parameters);
        return new StatementResult { RowsAffected = cmd.ExecuteNonQuery() };
    }

    private StatementResult Query(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        using var cmd = Command(sql, parameters);
        using var reader = cmd.ExecuteReader();
        var result = new StatementResult { Columns = new() };
        var declared = new string?[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // SQLite names a column by its declared type; a computed one by the value it holds.
            try { declared[i] = reader.GetDataTypeName(i); } catch (Exception) { declared[i] = null; }
        }
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            result.Rows.Add(row);
        }
        for (var i = 0; i < reader.FieldCount; i++)
            result.Columns.Add((reader.GetName(i), ColumnType(declared[i], result.Rows.Select(r => r[i]))));
        result.RowsAffected = result.Rows.Count;
        return result;
    }

    /// <summary>
    /// The SQL Server type of a result column: its declared type, else the type its values need
    /// (whole numbers that fit stand as int, as T-SQL's count and max of an int column do).
    /// </summary>
    private static string ColumnType(string? declared, IEnumerable<object?> values)
    {
        var type = (declared ?? "").ToLowerInvariant();
        if (type is "" or "integer" or "real" or "text" or "blob")
        {
            var present = values.Where(v => v != null).ToList();
            if (present.Count == 0) return type == "" ? "nvarchar" : type switch { "integer" => "int", "real" => "float", "blob" => "varbinary", _ => "nvarchar" };
            if (present.All(v => v is long)) return present.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? "int" : "bigint";
            if (present.All(v => v is long or double)) return "float";
            if (present.All(v => v is byte[])) return "varbinary";
            return "nvarchar";
        }
        return type;
    }

    /// <summary>
    /// UPDATE: with a FROM clause, the rows of the join are read first (the target's rowid and
    /// each new value), then each target row is written once, with the first row that matched it,
    /// as SQL Server takes one of the matches.
    /// </summary>
    private StatementResult Update(UpdateSpecification spec, SqliteText sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var sets = spec.SetClauses.Select(clause => clause as AssignmentSetClause
            ?? throw new SqlError(40000, "The SQL Server stand-in does not run this form of SET.")).ToList();
        string Column(AssignmentSetClause set) => "[" + set.Column.MultiPartIdentifier.Identifiers.Last().Value + "]";
        string NewValue(AssignmentSetClause set) => set.AssignmentKind switch
        {
            AssignmentKind.Equals => sql.Text(set.NewValue),
            AssignmentKind.AddEquals => Column(set) + " + " + sql.Text(set.NewValue),
            AssignmentKind.SubtractEquals => Column(set) + " - " + sql.Text(set.NewValue),
            _ => throw new SqlError(40000, "The SQL Server stand-in does not run this form of SET.")
        };
        var where = spec.WhereClause == null ? "" : " " + sql.Text(spec.WhereClause);
        if (spec.FromClause == null)
            return NonQuery($"UPDATE {sql.Text(spec.Target)} SET {string.Join(", ", sets.Select(s => Column(s) + " = " + NewValue(s)))}{where}", parameters);

        var (table, reference) = Target(spec.Target, spec.FromClause);
        var matches = Query($"SELECT {reference}.rowid, {string.Join(", ", sets.Select(s => sql.Text(s.NewValue)))} FROM {From(spec.FromClause, sql)}{where}", parameters);
        var written = new HashSet<long>();
        foreach (var row in matches.Rows)
        {
            if (!written.Add((long)row[0]!)) continue;
            var values = new Dictionary<string, object?> { ["$rowid"] = row[0] };
            var assignments = sets.Select((s, i) =>
            {
                values["$v" + i] = s.AssignmentKind == AssignmentKind.Equals ? row[i + 1] : null;
                return s.AssignmentKind == AssignmentKind.Equals ? Column(s) + " = $v" + i : Column(s) + " = " + NewValue(s);
            }).ToList();
            using var cmd = Command($"UPDATE {table} SET {string.Join(", ", assignments)} WHERE rowid = $rowid", values);
            cmd.ExecuteNonQuery();
        }
        return new StatementResult { RowsAffected = written.Count };
    }

    /// <summary>DELETE t FROM t JOIN ...: the rows of t that the join matches.</summary>
    private StatementResult Delete(DeleteSpecification spec, SqliteText sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var where = spec.WhereClause == null ? "" : " " + sql.Text(spec.WhereClause);
        if (spec.FromClause == null)
            return NonQuery($"DELETE FROM {sql.Text(spec.Target)}{where}", parameters);
        var (table, reference) = Target(spec.Target, spec.FromClause);
        return NonQuery($"DELETE FROM {table} WHERE rowid IN (SELECT {reference}.rowid FROM {From(spec.FromClause, sql)}{where})", parameters);
    }

    private static string From(FromClause from, SqliteText sql) => string.Join(", ", from.TableReferences.Select(sql.Text));

    /// <summary>The target's table, and the name (or alias) by which the FROM clause names it.</summary>
    private static (string Table, string Reference) Target(TableReference target, FromClause from)
    {
        var name = (target as NamedTableReference)?.SchemaObject.BaseIdentifier.Value
            ?? throw new SqlError(40000, "The SQL Server stand-in updates and deletes named tables only.");
        var tables = new List<NamedTableReference>();
        void Collect(TableReference reference)
        {
            switch (reference)
            {
                case NamedTableReference named: tables.Add(named); break;
                case QualifiedJoin join: Collect(join.FirstTableReference); Collect(join.SecondTableReference); break;
                case UnqualifiedJoin join: Collect(join.FirstTableReference); Collect(join.SecondTableReference); break;
                case JoinParenthesisTableReference parenthesis: Collect(parenthesis.Join); break;
            }
        }
        foreach (var reference in from.TableReferences) Collect(reference);
        var match = tables.FirstOrDefault(t => string.Equals(t.Alias?.Value, name, StringComparison.OrdinalIgnoreCase))
            ?? tables.FirstOrDefault(t => t.Alias == null && string.Equals(t.SchemaObject.BaseIdentifier.Value, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new SqlError(4104, $"The multi-part identifier \"{name}\" could not be bound.");
        return ("[" + match.SchemaObject.BaseIdentifier.Value + "]", "[" + (match.Alias?.Value ?? name) + "]");
    }

    /// <summary>A parameter's value as SQLite keeps it: dates as sortable text, flags as 0/1.</summary>
    public static object? ToSqlite(object? value) => value switch
    {
        DateTime date => date.ToString(DateFormat, CultureInfo.InvariantCulture),
        DateTimeOffset date => date.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture),
        bool flag => flag ? 1L : 0L,
        Guid guid => guid.ToString().ToUpperInvariant(),
        decimal number => (double)number,
        _ => value
    };
}

/// <summary>
/// A statement's text as SQLite reads it: the statement's own tokens, with the T-SQL forms that
/// SQLite reads otherwise replaced, token by token.
/// </summary>
internal sealed class SqliteText(IList<TSqlParserToken> tokens, ISet<string> stringParameters) : TSqlFragmentVisitor
{
    private readonly Dictionary<int, string> _replace = new();
    private readonly Dictionary<int, string> _append = new();

    public string Text(TSqlFragment fragment)
    {
        var text = new StringBuilder();
        for (var i = fragment.FirstTokenIndex; i <= fragment.LastTokenIndex; i++)
        {
            text.Append(_replace.TryGetValue(i, out var replaced) ? replaced : tokens[i].Text);
            if (_append.TryGetValue(i, out var appended)) text.Append(appended);
        }
        return text.ToString().Trim().TrimEnd(';');
    }

    private void Replace(TSqlFragment fragment, string text)
    {
        _replace[fragment.FirstTokenIndex] = text;
        for (var i = fragment.FirstTokenIndex + 1; i <= fragment.LastTokenIndex; i++) _replace[i] = "";
    }

    private bool IsString(ScalarExpression expression) => expression switch
    {
        StringLiteral => true,
        VariableReference variable => stringParameters.Contains(variable.Name),
        BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add } binary => IsString(binary.FirstExpression) || IsString(binary.SecondExpression),
        ParenthesisExpression parenthesis => IsString(parenthesis.Expression),
        CastCall cast => cast.DataType.Name.BaseIdentifier.Value.ToLowerInvariant().Contains("char"),
        ConvertCall convert => convert.DataType.Name.BaseIdentifier.Value.ToLowerInvariant().Contains("char"),
        FunctionCall call => call.FunctionName.Value.ToLowerInvariant() is "upper" or "lower" or "ltrim" or "rtrim" or "trim" or "substring" or "replace" or "left" or "right" or "concat",
        CoalesceExpression coalesce => coalesce.Expressions.Any(IsString),
        _ => false
    };

    public override void ExplicitVisit(BinaryExpression node)
    {
        if (node.BinaryExpressionType == BinaryExpressionType.Add && (IsString(node.FirstExpression) || IsString(node.SecondExpression)))
        {
            for (var i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
                if (tokens[i].TokenType == TSqlTokenType.Plus) _replace[i] = "||";
        }
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(StringLiteral node)
    {
        if (node.IsNational) _replace[node.FirstTokenIndex] = tokens[node.FirstTokenIndex].Text[1..];
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(QuerySpecification node)
    {
        if (node.TopRowFilter != null)
        {
            var limit = node.TopRowFilter.Expression;
            while (limit is ParenthesisExpression parenthesis) limit = parenthesis.Expression;
            var count = tokens[limit.FirstTokenIndex].Text;
            for (var i = node.TopRowFilter.FirstTokenIndex; i <= node.TopRowFilter.LastTokenIndex; i++) _replace[i] = "";
            _append[node.LastTokenIndex] = " LIMIT " + count;
        }
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(FunctionCall node)
    {
        var name = node.FunctionName.Value.ToLowerInvariant();
        var now = "strftime('%Y-%m-%d %H:%M:%f', 'now'" + (name is "getutcdate" or "sysutcdatetime" ? ")" : ", 'localtime')");
        switch (name)
        {
            case "getdate" or "sysdatetime" or "getutcdate" or "sysutcdatetime" or "current_timestamp": Replace(node, now); return;
            case "scope_identity": Replace(node, "last_insert_rowid()"); return;
            case "newid": Replace(node, "upper(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6)))"); return;
            case "isnull": _replace[node.FunctionName.FirstTokenIndex] = "ifnull"; break;
            case "len": _replace[node.FunctionName.FirstTokenIndex] = "length"; break;
        }
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(GlobalVariableExpression node)
    {
        if (node.Name.Equals("@@identity", StringComparison.OrdinalIgnoreCase)) Replace(node, "last_insert_rowid()");
        else if (node.Name.Equals("@@rowcount", StringComparison.OrdinalIgnoreCase)) Replace(node, "changes()");
        else if (node.Name.Equals("@@version", StringComparison.OrdinalIgnoreCase)) Replace(node, "'SQL Server stand-in on SQLite ' || sqlite_version()");
        base.ExplicitVisit(node);
    }

    // CREATE TABLE: an IDENTITY column is SQLite's autoincrementing rowid; (max) sizes drop; text
    // compares without case, as under SQL Server's default collation.
    public override void ExplicitVisit(ColumnDefinition node)
    {
        if (node.IdentityOptions != null)
        {
            Replace(node, $"[{node.ColumnIdentifier.Value}] INTEGER PRIMARY KEY AUTOINCREMENT");
            return;
        }
        var type = node.DataType?.Name.BaseIdentifier.Value.ToLowerInvariant() ?? "";
        if (node.Collation == null && (type.Contains("char") || type.Contains("text") || type == "xml"))
            _append[node.DataType!.LastTokenIndex] = " COLLATE NOCASE";
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(SqlDataTypeReference node)
    {
        if (node.Parameters.Any(p => p is MaxLiteral)) Replace(node, node.Name.BaseIdentifier.Value);
        base.ExplicitVisit(node);
    }

    public override void ExplicitVisit(UniqueConstraintDefinition node)
    {
        for (var i = node.FirstTokenIndex; i <= node.LastTokenIndex; i++)
            if (tokens[i].TokenType is TSqlTokenType.Clustered or TSqlTokenType.NonClustered) _replace[i] = "";
        base.ExplicitVisit(node);
    }
}
