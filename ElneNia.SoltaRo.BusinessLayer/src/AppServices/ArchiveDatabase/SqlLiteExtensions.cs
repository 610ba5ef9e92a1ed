/*
 * Helpers that run SQLite statements and turn reader rows into objects or strings, used by the
 * archive writer and the entry classes.
 */
using Microsoft.Data.Sqlite;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase
{
    public static class SqlLiteExtensions
    {
        /// <summary>
        /// Any exception is discarded, so a BEGIN or END issued in the wrong transaction state does
        /// not interrupt the consumer loop.
        /// </summary>
        public static void ExecuteStatementNoError(this SqliteConnection connection, string query)
        {
            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = query;
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        public static void SafeClose(this SqliteDataReader reader)
        {
            try
            {
                reader.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// T needs a public constructor taking a SqliteDataReader; one instance is built per row,
        /// each reading the row the reader is on.
        /// </summary>
        public static List<T> ReadAllAsType<T>(this SqliteDataReader reader) 
        {
            var result = new List<T>();
            while (reader.Read())
            {
                var item = (T)Activator.CreateInstance(typeof(T), reader)!;
                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Closes the reader through SafeClose, which hides close errors, before its using disposes
        /// it.
        /// </summary>
        public static List<T> ReadAllAsType<T>(this SqliteConnection sqliteConnection, string sql) 
        {
            using var cmd = sqliteConnection.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var all = reader.ReadAllAsType<T>();
            reader.SafeClose();

            return all;
        }

        /// <summary>
        /// Takes only the first column of each row, as text.
        /// </summary>
        public static List<string> ReadAllAsString(this SqliteDataReader reader)
        {
            var result = new List<string>();
            while (reader.Read())
            {
                result.Add(reader[0]?.ToString()!);
            }

            return result;
        }

        public static List<string> ReadAllAsString(this SqliteConnection sqliteConnection, string sql)
        {
            using var cmd = sqliteConnection.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            var all = reader.ReadAllAsString();
            reader.SafeClose();

            return all;
        }
    }
}
