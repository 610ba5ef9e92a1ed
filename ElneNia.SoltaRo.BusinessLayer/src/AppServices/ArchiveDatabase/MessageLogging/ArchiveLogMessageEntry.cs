/*
 * Represents one text log record in the log_entries SQLite table and carries it both ways. The
 * message constructor builds a record from a logger call, and InsertTable writes it. GetDetails
 * reads rows back through the reader constructor. The parameterless constructor gives an empty
 * instance that the reader-writer creates by reflection to call CreateTable, GetNavigationPaths or
 * GetDetails, which work on the table rather than on the instance's own fields.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;
using ElneNia.Utils.Static;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.MessageLogging
{
    public class ArchiveLogMessageEntry : IArchiveLogMessageEntry
    {
        /// <summary>
        /// Set after reading by the reader-writer's GetLogDetails to the file the row came from;
        /// stays null for entries built from a logger call.
        /// </summary>
        public string DatabaseFile { get; set; } = null!;
        /// <summary>
        /// True lets the batching consumer insert this entry inside its open transaction instead of
        /// committing around it.
        /// </summary>
        public bool AllowTransaction => true;

        /// <summary>
        /// Position of the row within one GetDetails result, counted from 1; it is not stored in
        /// the table.
        /// </summary>
        public int EntryId { get; set; }

        /// <summary>
        /// SQLite's implicit rowid, filled only by the reader constructor; zero for entries built
        /// from a logger call.
        /// </summary>
        public int RowId { get; }
        public string Path { get; }
        public string LogLevel { get; }
        public string Message { get; }
        public bool IsTruncated { get; }
        public string? ErrorMessage { get; }
        public string? ErrorDetails { get; }
        public DateTime DateCreated { get; }

        public ArchiveLogMessageEntry()
        {
            
        }
        /// <summary>
        /// IsTruncated is decided on the original length, not on the Truncate result: a
        /// 45000-character message sets it and gets '[45000 chars. total]' appended, while a
        /// message of exactly 30000 characters does not.
        /// </summary>
        public ArchiveLogMessageEntry(string path, LogLevel logLevel, string message, Exception? exception)
        {
            this.Path = path;
            this.LogLevel = logLevel.ToString();
            this.Message = message.Truncate(30000);
            this.ErrorMessage = exception?.Message;
            // The exception's Message and the text from Utility.MakeErrorDetails are kept apart;
            // with no exception both stay null and are written as NULL.
            this.ErrorDetails = exception == null ? null : Utility.MakeErrorDetails(exception);

            this.IsTruncated = message.Length > 30000;
            // Local time. InsertTable passes it as a parameter, and the reader constructor parses
            // the stored text back with DateTime.Parse.
            this.DateCreated = DateTime.Now;

            if(IsTruncated)
            {
                this.Message += $"[{message.Length} chars. total]";
            }
        }

        /// <summary>
        /// ReadAllAsType reaches this constructor through Activator.CreateInstance, so its column
        /// names must match the SELECT in GetDetails. A NULL error_message or error_details comes
        /// back as an empty string, not null, because DBNull's ToString returns an empty string.
        /// </summary>
        public ArchiveLogMessageEntry(SqliteDataReader reader)
        {
            this.RowId = Convert.ToInt32(reader["rowid"]);
            this.DateCreated = DateTime.Parse(reader["created"]?.ToString());
            this.Path = reader["path"].ToString();
            this.LogLevel = reader["loglevel"].ToString();
            this.Message = reader["message"].ToString();
            this.IsTruncated = Convert.ToBoolean(reader["message_truncated"]);
            this.ErrorMessage = reader["error_message"].ToString();
            this.ErrorDetails = reader["error_details"].ToString();
        }
        
        public void InsertTable(SqliteConnection connection)
        {
            try
            {
                // Null properties fall back to DBNull.Value so they are stored as NULL. Any
                // exception in building or running the insert is caught inside this method, so
                // callers see no error and the row is not written.
                using var insertCmd = connection.CreateCommand();
                insertCmd.CommandText = @"
                            INSERT INTO log_entries 
                                (created, path,loglevel,message,message_truncated,error_message,error_details)
                            VALUES
                                (@created, @path,@loglevel,@message,@message_truncated,@error_message,@error_details)
                        ";

                insertCmd.Parameters.AddWithValue("@created", this.DateCreated);
                insertCmd.Parameters.AddWithValue("@path", this.Path ?? (object)DBNull.Value);
                insertCmd.Parameters.AddWithValue("@loglevel", this.LogLevel ?? (object)DBNull.Value);
                insertCmd.Parameters.AddWithValue("@message", this.Message ?? (object)DBNull.Value);
                insertCmd.Parameters.AddWithValue("@message_truncated", this.IsTruncated);
                insertCmd.Parameters.AddWithValue("@error_message", this.ErrorMessage ?? (object)DBNull.Value);
                insertCmd.Parameters.AddWithValue("@error_details", this.ErrorDetails ?? (object)DBNull.Value);

                insertCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// IF NOT EXISTS makes repeated calls harmless. No key column is declared, so rows are
        /// identified by SQLite's implicit rowid, which GetDetails selects.
        /// </summary>
        public void CreateTable(SqliteConnection connection)
        {
            using var tableCreateCmd = connection.CreateCommand();
            tableCreateCmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS log_entries (
	                created DateTime,
	                path text,
	                loglevel text,
	                message text,
	                message_truncated bit,
	                error_message text,
	                error_details text
                );
            ";
            tableCreateCmd.ExecuteNonQuery();
        }

        public string GetLogTypeName() => "Log";

        public List<string> GetNavigationPaths(SqliteConnection sqliteConnection)
        {
            // Returns each distinct path value across all stored log rows.
            return sqliteConnection.ReadAllAsString("SELECT DISTINCT path FROM log_entries");
        }

        /// <summary>
        /// A null path returns every row, and any other value, even an empty one, is matched
        /// exactly. A non-empty name throws because the table has no name column.
        /// </summary>
        public List<IArchiveLogEntry> GetDetails(SqliteConnection sqliteConnection, string? path = null, string? name = null)
        {
            if (!string.IsNullOrEmpty(name))
                throw new Exception("name parameter not supported for this class");

            var pathClause = path != null ? "WHERE path=@path" : string.Empty;
            var sql = "SELECT rowid,created,path,loglevel,message,message_truncated,error_message,error_details FROM log_entries  " + pathClause;

            using var cmd = sqliteConnection.CreateCommand();
            cmd.CommandText = sql;
            if (path != null)
                cmd.Parameters.AddWithValue("@path", path);
            using var reader = cmd.ExecuteReader();
            var all = reader.ReadAllAsType<ArchiveLogMessageEntry>().Cast<IArchiveLogEntry>().ToList();
            reader.SafeClose();

            // EntryId follows the order in which rows were read, and with no ORDER BY that is
            // whatever order SQLite returns.
            for (var i = 0; i < all.Count; i++)
            {
                all[i].EntryId = i + 1;
            }

            return all;
        }
    }
}
