/*
 * Holds an SQL Server data source: a connection string stored only in encrypted form, a command
 * timeout and a test query. It can run row queries, non-queries, scalar queries, and single-row
 * updates or inserts. Each operation opens its own connection and disposes it before returning, so
 * no connection is held between calls. Connect and ExecuteNonQuery bind values positionally as
 * Param_1, Param_2 and so on. ExecuteUpdateCommand first counts the matching rows, then builds a
 * bracket-quoted UPDATE or INSERT with @p0, @p1 parameters. Whether a query may run is decided
 * only by whether the decrypted string is empty.
 */
using System;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.SQL.Services.API.Exceptions;
using ElneNia.Utils.Static.Security;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using File = System.IO.File;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections
{
    public class SqlNativeStoredConnection : BaseDatasourceConnection, ISQLStoredConnection, ISQLStoredConnectionRw, ISerializableType
    {
        /// <summary>
        /// Static so the type name can be read without an instance; ConnectionTypeName returns the
        /// same value.
        /// </summary>
        public static string kProviderType => "SQL";

        public override string SerializedName => "SQLNativeStoredConnection";
        public override string ConnectionTypeName => kProviderType;
        /// <summary>
        /// This is the persisted form of the connection string; ConnectionString decrypts it on
        /// every read and encrypts into it on every write.
        /// </summary>
        public string EncryptedConnectionString { get; set; }
        /// <summary>
        /// JsonIgnore keeps the plain-text string out of Newtonsoft serialization, so only the
        /// encrypted property is written.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ConnectionString
        {
            get
            {
                // A null or empty stored value is returned as is, without decrypting.
                if (!string.IsNullOrEmpty(EncryptedConnectionString))
                {
                    return AesSecurity.Decrypt(EncryptedConnectionString);
                }
                return EncryptedConnectionString;
            }
            // Setting null or empty stores string.Empty, so afterwards the getter returns ""
            // rather than null.
            set { EncryptedConnectionString = string.IsNullOrEmpty(value) ? string.Empty : AesSecurity.Encrypt(value); }
        }

        /// <summary>
        /// The value is in seconds, as SqlCommand.CommandTimeout expects, and is applied to every
        /// command this class creates.
        /// </summary>
        public int CommandTimeout { get; set; } = 30;
        public string TestQuery { get; set; } = "SELECT 1";

        public override string ToString()
        {
            return FriendlyName;
        }

        /// <summary>
        /// This test and GetIsValid agree: the connection string only has to be non-empty, and its
        /// contents are not parsed.
        /// </summary>
        public override void CheckThrowValid()
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new Exception("A Connection String is required.");
            }
        }

        public override bool GetIsValid()
        {
            return !string.IsNullOrEmpty(ConnectionString);
        }

        /// <summary>
        /// Returns the first column of the first row. The connection is opened directly here rather
        /// than through OpenConnection, so an unreachable server surfaces as SqlException, not
        /// SqlNotConnectedException.
        /// </summary>
        public async Task<object> ExecuteScalarQueryAsync(string query)
        {
            CheckThrowValid();
            await using SqlConnection conn = new SqlConnection(ConnectionString);
            await using SqlCommand cmd = new SqlCommand(query, conn);
            cmd.CommandTimeout = CommandTimeout;
            conn.Open();
            return await cmd.ExecuteScalarAsync();
        }

        /// <summary>
        /// The returned connection is not opened, and the caller must dispose it.
        /// </summary>
        public SqlConnection GetSqlConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// Returns a prepared SqlCommand, associated with an open sql connection, which can be executed to run a select statement
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="query"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public SqlCommand GetSqlCommandForQuery(SqlConnection connection, string query,
            List<SqlParameter> parameters = null)
        {
            CheckThrowValid();
            SqlCommand command = new SqlCommand(query, connection);
            command.CommandTimeout = CommandTimeout;
            // A null list and an empty list both leave the command without parameters.
            if (parameters != null)
            {
                if (parameters.Count > 0)
                {
                    command.Parameters.AddRange(parameters.ToArray());
                }
            }

            return command;
        }

        /// <summary>
        /// Updates the single row whose id column equals idColumnValue. If no row matches and
        /// upsert is true, it inserts a new row instead. The columns and values lists must be
        /// non-empty and of equal length, and index i of each belongs together.
        /// </summary>
        public void ExecuteUpdateCommand(string table, string idColumnName, object idColumnValue,
            List<string> columns, List<object> values, bool upsert)
        {
            if (columns.Count != values.Count)
            {
                throw new Exception("Column length does not match values length");
            }

            if (columns.Count == 0)
            {
                throw new Exception("No columns supplied");
            }

            using (var conn = OpenConnection())
            {
                int rowCount = GetRowCount(table, idColumnName, idColumnValue, conn);
                // Two or more matching rows abort the call before anything is written.
                if (rowCount > 1)
                {
                    throw new Exception(
                        $"Query returned more than 1 row. rowCount={rowCount} table={table} where {idColumnName}={idColumnValue}");
                }

                if (rowCount == 1)
                {
                    // For example, columns ["Name","Qty"] give "[Name]=@p0, [Qty]=@p1". A ']'
                    // inside a name is doubled so the bracket quoting stays intact.
                    string colsString = columns.Select((x, i) => $"[{x.Replace("]", "]]")}]=@p{i}").ToDelimitedList(", ");
                    // The table passes through QuoteIdentifier, so "dbo.T" becomes "[dbo].[T]".
                    // The id column is treated as one bracketed name.
                    string query = $"UPDATE {QuoteIdentifier(table)} SET {colsString}  WHERE [{idColumnName.Replace("]", "]]")}]=@id";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = CommandTimeout;
                        for (int x = 0; x < values.Count; x++)
                        {
                            // Each parameter index matches its column's position in colsString,
                            // and the id is bound separately as @id.
                            cmd.Parameters.AddWithValue("@p" + x, values[x]);
                        }

                        cmd.Parameters.AddWithValue("@id", idColumnValue);
                        cmd.ExecuteNonQuery();
                    }
                }
                else if (rowCount == 0 && upsert)
                {
                    /* Excel workbooks appear to lack identity insert functionality making the special conditional required. */
                    if (ConnectionString.Contains("Excel"))
                        columns = columns.Prepend(idColumnName).ToList();

                    // For columns ["Name","Qty"] the statement is "INSERT INTO [dbo].[T]
                    // ([Name],[Qty]) VALUES (@p0, @p1)". With the id column prepended it becomes
                    // ([Id],[Name],[Qty]) VALUES (@p0, @p1, @p2).
                    string query =
                        $"INSERT INTO {QuoteIdentifier(table)} ([{columns.Select(x => x.Replace("]", "]]")).ToDelimitedList("],[")}]) VALUES ({columns.Select((x, i) => "@p" + i).ToDelimitedList(", ")})";

                    using (var cmd = new SqlCommand(query, conn))
                    {
                        cmd.CommandTimeout = CommandTimeout;
                        // When @p0 holds the id, offset shifts each value up by one, so value 0
                        // binds to @p1 and the names still line up with the column list.
                        int offset = 0;
                        if (ConnectionString.Contains("Excel"))
                        {
                            cmd.Parameters.AddWithValue("@p0", idColumnValue);
                            offset = 1;
                        }

                        for (int x = 0; x < values.Count; x++)
                        {
                            cmd.Parameters.AddWithValue("@p" + (x + offset), values[x]);
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Reached when no row matches and upsert is false.
                    throw new Exception($"Could not find a row to update in table '{table}' where '{idColumnName}'='{idColumnValue}'");
                }
            }
        }

        private int GetRowCount(string table, string idColumnName, object idColumnValue, SqlConnection conn)
        {
            int retValue;
            // Counts the rows that match this id value. A null or non-numeric scalar throws
            // instead of being read as zero.
            // The id column is one name, bracketed as the UPDATE below brackets it; the table may
            // carry a schema.
            string quotedId = "[" + idColumnName.Replace("]", "]]") + "]";
            string query = $"SELECT COUNT({quotedId}) FROM {QuoteIdentifier(table)} WHERE {quotedId}=@id";
            using (var cmd = new SqlCommand(query, conn))
            {
                cmd.CommandTimeout = CommandTimeout;
                cmd.Parameters.AddWithValue("@id", idColumnValue);
                if (!int.TryParse(cmd.ExecuteScalar()?.ToString(), out retValue))
                {
                    throw new Exception($"Row Count Query Failed: " + query);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Brackets each dot-separated part: "dbo.Orders" becomes "[dbo].[Orders]". A part that is
        /// already bracketed is unwrapped first, so "[dbo].[Or]]ders]" comes back unchanged rather
        /// than wrapped twice.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return string.Join(".", name.Split('.').Select(part =>
            {
                // The length check keeps a lone "[" from being treated as a wrapped part.
                string inner = part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]")
                    ? part.Substring(1, part.Length - 2).Replace("]]", "]")
                    : part;
                return "[" + inner.Replace("]", "]]") + "]";
            }));
        }

        public override string GetShortDescription()
        {
            return string.Empty;
        }

        /// <summary>
        /// Needs a non-empty connection string and a non-empty test query. Success means only that
        /// the scalar query ran without throwing; the returned value is not checked.
        /// </summary>
        public override async Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory)
        {
            CheckThrowValid();
            if (string.IsNullOrEmpty(TestQuery))
            {
                throw new Exception("A test query is required in order to test connection");
            }

            await ExecuteScalarQueryAsync(TestQuery);
        }

        /// <summary>
        /// Runs the query with values bound in order to @Param_1, @Param_2 ... and returns its rows.
        /// </summary>
        public DataTable Connect(string query, List<object> values = null)
        {
            // The connection and command are disposed when the method returns. The DataTable is
            // fully loaded before then, so it can still be used afterwards.
            using var conn = OpenConnection();
            using var cmd = GetSqlCommandForQuery(conn, query);
            AddParameterValues(values, cmd);
            var results = new DataTable();
            using (var reader = cmd.ExecuteReader())
            {
                results.Load(reader);
            }
            return results;
        }

        /// <summary>
        /// Same behaviour as Connect under another name.
        /// </summary>
        public DataTable ExecuteSQLQuery(string query, List<object> values = null) =>
            Connect(query, values);

        public int ExecuteNonQuery(string query, List<object> values = null)
        {
            using var conn = OpenConnection();
            using var cmd = GetSqlCommandForQuery(conn, query);
            AddParameterValues(values, cmd);
            // Returns the affected-row count that SqlCommand reports.
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A server that can't be reached gives the plugin's own SqlNotConnectedException.
        /// </summary>
        private SqlConnection OpenConnection()
        {
            CheckThrowValid();
            var conn = GetSqlConnection();
            try
            {
                conn.Open();
            }
            catch (SqlException e)
            {
                // The caller never receives the connection when Open fails, so it is disposed here
                // before the rethrow.
                conn.Dispose();
                // Only SqlException raised by Open is wrapped. Exceptions from CheckThrowValid or
                // from constructing the connection propagate unchanged.
                throw new SqlNotConnectedException(e);
            }
            return conn;
        }

        private static void AddParameterValues(List<object> values, SqlCommand cmd)
        {
            if (values == null)
            {
                return;
            }

            for (var i = 0; i < values.Count; i++)
            {
                var parameter = values[i];
                // The list index plus one gives the name, so values [5, "x"] bind Param_1=5 and
                // Param_2="x".
                cmd.Parameters.AddWithValue($"Param_{i + 1}", parameter);
            }
        }
    }
}
