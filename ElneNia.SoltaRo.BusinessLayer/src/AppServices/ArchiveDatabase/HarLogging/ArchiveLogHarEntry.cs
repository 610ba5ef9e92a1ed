/*
 * Records HTTP exchanges as rows of the SQLite table har_entries. The full archive is kept as
 * indented camel-case JSON in a blob, beside searchable columns for method, URL, status and
 * response size. The writing constructor serialises an HttpArchive and copies those columns from
 * its first log entry. InsertTable then writes the row on a caller-supplied connection after
 * CreateTable has made the table. Entries read back hold only the columns and rowid, and
 * GetHttpArchive loads and deserialises the blob through a new connection to DatabaseFile.
 * GetDetails lists rows filtered by path and logger name and numbers them from 1.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Serialization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;
using ElneNia.HttpRecorder.Repositories.HAR;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.HarLogging;

public class ArchiveLogHarEntry : IArchiveLogHarEntry
{
    /// <summary>
    /// The same settings are used to serialise and to deserialise, so property names round-trip in
    /// camel case; null values are left out of the stored JSON.
    /// </summary>
    private static readonly Newtonsoft.Json.JsonSerializerSettings JsonOptions = new()
    {
        Formatting = Newtonsoft.Json.Formatting.Indented,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
    };
    /// <summary>
    /// UTF-8 JSON of the archive, set only by the writing constructor.
    /// </summary>
    private byte[] _binaryData;
    public string DatabaseFile { get; set; }
    public bool AllowTransaction => true;
    public int EntryId { get; set; }

    public int RowId { get; }

    public string Path { get; }

    public DateTime DateCreated { get; }

    public string HarLoggerName { get; }

    /// <summary>
    /// Managed id of the thread that built the entry, which may differ from the thread that inserts
    /// it.
    /// </summary>
    public int ThreadId { get; }

    public string Method { get; }

    public string Url { get; }

    public Int64 ResponseSize { get; }

    public int ResponseStatusCode { get; }

    public string ResponseStatusMessage { get; }

    /// <summary>
    /// False for every entry built here, so the blob is stored as plain JSON; a row read back
    /// reports its stored flag.
    /// </summary>
    public bool IsCompressed { get; }

    public int Size { get; }

    public ArchiveLogHarEntry()
    {
    }

    /// <summary>
    /// The archive needs at least one entry with a request, a response and content, because First()
    /// throws on an empty list; later entries stay in the JSON but not in the columns.
    /// </summary>
    public ArchiveLogHarEntry(string path, string loggerName, HttpArchive archive)
    {
        Path = path;
        DateCreated = DateTime.Now;
        HarLoggerName = loggerName;
        ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

        var json = Newtonsoft.Json.JsonConvert.SerializeObject(archive, JsonOptions);

        _binaryData = Encoding.UTF8.GetBytes(json);

        var entry = archive.Log.Entries.First();
        Method = entry.Request.Method;
        Url = entry.Request.Url.ToString();
        ResponseStatusCode = entry.Response.Status;
        ResponseStatusMessage = entry.Response.StatusText;
        ResponseSize = entry.Response.Content.Size;

        IsCompressed = false;
        // Size is the byte length of the serialised JSON, for example 2048 for a 2048-byte
        // document.
        Size = _binaryData.Length;
    }

    /// <summary>
    /// Reads a row that must supply every column listed below; the blob is not loaded.
    /// </summary>
    public ArchiveLogHarEntry(SqliteDataReader reader)
    {
        RowId = Convert.ToInt32(reader["rowid"]);
        DateCreated = DateTime.Parse(reader["created"]?.ToString());
        Path = reader["path"].ToString();
        HarLoggerName = reader["logger_name"].ToString();
        ThreadId = Convert.ToInt32(reader["thread_id"]);
        Method = reader["method"].ToString();
        Url = reader["url"].ToString();
        ResponseStatusCode = Convert.ToInt32(reader["response_status_code"]);
        ResponseStatusMessage = reader["response_status_message"].ToString();
        ResponseSize = Convert.ToInt32(reader["response_size"]);
        IsCompressed = Convert.ToBoolean(reader["is_compressed"]);
        Size = Convert.ToInt32(reader["uncompressed_length"]);
    }

    public HttpArchive GetHttpArchive()
    {
        using (SqliteConnection connection = new SqliteConnection("Pooling=False;Data Source=\"" + DatabaseFile + "\""))
        {
            try
            {
                connection.Open();

                using (var cmd = connection.CreateCommand())
                {
                    // The blob is decoded as UTF-8 JSON with no decompression step, which matches
                    // the plain JSON that the writing constructor produces.
                    cmd.CommandText = $"SELECT data FROM har_entries WHERE ROWID={RowId}";
                    var data = (cmd.ExecuteScalar() as byte[]);
                    // If no row has this rowid, data is null and reading its length throws.
                    var json = Encoding.UTF8.GetString(data, 0, data.Length);
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<HttpArchive>(json, JsonOptions);
                }
            }
            finally
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Runs on the caller's connection and leaves transactions to the caller; any exception is
    /// caught and discarded, so a failed write leaves no row and reports nothing.
    /// </summary>
    public void InsertTable(SqliteConnection connection)
    {
        try
        {
            // With IsCompressed false the bytes are written unchanged, so data_length equals
            // uncompressed_length.
            var data = IsCompressed ? _binaryData.Compress() : _binaryData;

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
                            INSERT INTO har_entries 
                                (created, path,logger_name,thread_id,method,url,response_status_code,response_status_message,response_size,is_compressed,uncompressed_length,data_length,data)
                            VALUES
                                (@created, @path,@logger_name,@thread_id,@method,@url,@response_status_code,@response_status_message,@response_size,@is_compressed,@uncompressed_length,@data_length,@data)
                        ";
                cmd.Parameters.AddWithValue("@created", DateCreated);
                cmd.Parameters.AddWithValue("@path", (object)Path ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@logger_name", (object)HarLoggerName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@thread_id", (object)ThreadId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@method", (object)Method ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@url", (object)Url ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@response_status_code", ResponseStatusCode);
                cmd.Parameters.AddWithValue("@response_status_message", (object)ResponseStatusMessage ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@response_size", ResponseSize);
                cmd.Parameters.AddWithValue("@is_compressed", IsCompressed);
                cmd.Parameters.AddWithValue("@uncompressed_length", Size);
                cmd.Parameters.AddWithValue("@data_length", data.Length);
                cmd.Parameters.AddWithValue("@data", data);
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
        }
    }

    public void CreateTable(SqliteConnection connection)
    {
        using (var cmd = connection.CreateCommand())
        {
            // thread_id is declared as text; SQLite stores the bound integer as text there, and
            // the reader constructor converts it back with Convert.ToInt32.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS har_entries (
	                created DateTime,
                    path text,
	                thread_id text,
	                logger_name text,
	                method text,
	                url text,
	                response_status_code int,	                
	                response_status_message text,	                
                    response_size int,
	                is_compressed bit,
	                uncompressed_length int,
	                data_length int,
	                data blob
                );
            ";
            cmd.ExecuteNonQuery();
        }
    }

    public string GetLogTypeName()
    {
        return "HTTP Trace";
    }

    public List<string> GetNavigationPaths(SqliteConnection sqliteConnection)
    {
        // Each distinct path appears once.
        return sqliteConnection.ReadAllAsString(@"SELECT DISTINCT path FROM har_entries");
    }

    /// <summary>
    /// Here name filters on logger_name rather than on a filename; quotes are doubled before the
    /// values go into SQL literals.
    /// </summary>
    public List<IArchiveLogEntry> GetDetails(SqliteConnection sqliteConnection, string path = null, string name=null)
    {
        var whereClause = String.Empty;
        path = path?.Replace("'", "''");
        name = name?.Replace("'", "''");

        if (path != null && name != null)
            whereClause = $"WHERE path='{path}' AND logger_name='{name}'";        
        else if (name != null)
            whereClause = $"WHERE logger_name='{name}'";        
        else if (path != null)
            whereClause = $"WHERE path='{path}'";        

        // The blob is excluded, so archives are loaded one at a time through GetHttpArchive.
        string sql = @"SELECT rowid,created,path,thread_id,logger_name,method,url,response_status_code,response_status_message,response_size,is_compressed,uncompressed_length FROM har_entries  " + whereClause;
        var result = sqliteConnection.ReadAllAsType<ArchiveLogHarEntry>(sql).ToList<IArchiveLogEntry>();
        for (int entryNo = 0; entryNo < result.Count; entryNo++)
        {
            // Numbering restarts at 1 for each call, in result order.
            result[entryNo].EntryId = entryNo + 1;
        }
        return result;
    }
}
