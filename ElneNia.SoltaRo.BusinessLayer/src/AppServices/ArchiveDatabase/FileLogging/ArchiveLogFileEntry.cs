/*
 * Stores files as rows of the SQLite table file_entries and reads them back. CreateTable makes the
 * table, and InsertTable then writes an entry that was built from a path, log level, type, name
 * and bytes, using a connection the caller supplies. Entries built from a data reader carry only
 * metadata and a rowid. They fetch or replace their blob through their own connection to
 * DatabaseFile, which must be set first. The blob is compressed when IsCompressed is true, and
 * Size holds the uncompressed length. GetDetails lists rows, optionally filtered by path and
 * filename, and numbers them from 1.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.FileLogging;

public class ArchiveLogFileEntry : IArchiveLogFileEntry
{
    /// <summary>
    /// Uncompressed bytes passed to the writing constructor; null on entries read from the
    /// database, which makes InsertTable return without writing.
    /// </summary>
    private byte[] _binaryData;
    /// <summary>
    /// When true, InsertTable first deletes rows with the same path and filename, so the new row
    /// takes their place.
    /// </summary>
    private bool _overwrite;

    public string DatabaseFile { get; set; }
    public bool AllowTransaction => true;
    /// <summary>
    /// A 1-based position that GetDetails assigns within its result list; it is not a table column.
    /// </summary>
    public int EntryId { get; set; }

    /// <summary>
    /// SQLite's implicit rowid, set only by the reader constructor; it is the key GetFileData and
    /// SetFileData look rows up by.
    /// </summary>
    public int RowId { get; }

    public string Path { get; }

    /// <summary>
    /// Text form of the logging level, for example "Warning" for LogLevel.Warning.
    /// </summary>
    public string LogLevel { get; }

    public DateTime DateCreated { get; }

    public string FileType { get; }

    public string Filename { get; }

    public bool IsCompressed { get; }

    /// <summary>
    /// Length before compression, for example 1000 even when the stored blob is only 300 bytes.
    /// </summary>
    public int Size { get; }

    public ArchiveLogFileEntry()
    {
    }

    /// <summary>
    /// Builds an entry for writing; binaryData must not be null because its length is read here,
    /// and DateCreated takes the local time at construction.
    /// </summary>
    public ArchiveLogFileEntry(string path, Microsoft.Extensions.Logging.LogLevel logLevel, string type, string filename, byte[] binaryData, bool overwrite=false, bool isCompressed=true)
    {
        Path = path;
        DateCreated = DateTime.Now;
        LogLevel = logLevel.ToString();
        FileType = type;
        Filename = filename;
        _overwrite = overwrite;

        IsCompressed = isCompressed;
        Size = binaryData.Length;
        _binaryData = binaryData;
    }

    /// <summary>
    /// Builds a metadata-only entry from a row that must expose rowid, created, path, loglevel,
    /// filetype, filename, is_compressed and uncompressed_length; the blob is not read here.
    /// </summary>
    public ArchiveLogFileEntry(SqliteDataReader reader)
    {
        RowId = Convert.ToInt32(reader["rowid"]);
        // DateTime.Parse throws when the created column is empty or not a recognisable date.
        DateCreated = DateTime.Parse(reader["created"]?.ToString());
        Path = reader["path"].ToString();
        LogLevel = reader["loglevel"].ToString();
        FileType = reader["filetype"].ToString();
        Filename = reader["filename"].ToString();
        IsCompressed = Convert.ToBoolean(reader["is_compressed"]);
        Size = Convert.ToInt32(reader["uncompressed_length"]);
    }

    public byte[] GetFileData()
    {
        // With pooling off, each call opens its own connection to the file and releases it
        // completely on close.
        using (SqliteConnection connection = new SqliteConnection("Pooling=False;Data Source=\"" + DatabaseFile + "\""))
        {
            try
            {
                connection.Open();

                using (var cmd = connection.CreateCommand())
                {
                    // The row is found by rowid alone, so DatabaseFile must name the same database
                    // the entry was read from.
                    cmd.CommandText = $"SELECT data FROM file_entries WHERE ROWID={RowId}";
                    var data = (cmd.ExecuteScalar() as byte[]);
                    // Stored bytes are decompressed when the row was written compressed, so
                    // callers receive the original content.
                    return IsCompressed ? data.Decompress() : data;
                }
            }
            finally
            {
                connection.Close();
            }
        }        
    }

    /// <summary>
    /// Replaces only the data column of this row and compresses first when IsCompressed is set; the
    /// length columns keep their earlier values.
    /// </summary>
    private void SetFileData(byte[] data)
    {
        using (SqliteConnection connection = new SqliteConnection("Pooling=False;Data Source=\"" + DatabaseFile + "\""))
        {
            try
            {
                connection.Open();

                byte[] databaseData = IsCompressed ? data.Compress() : data;

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = $"UPDATE file_entries SET data=@data WHERE ROWID={RowId}";
                    cmd.Parameters.AddWithValue("@path", (object)Path ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@data", databaseData);
                    cmd.ExecuteNonQuery();

                    return;
                }

            }
            finally
            {
                connection.Close();
            }
        }
    }
    /// <summary>
    /// Runs on the caller's connection, which leaves opening, closing and any transaction
    /// (AllowTransaction is true) to the caller.
    /// </summary>
    public void InsertTable(SqliteConnection connection)
    {
        try
        {
            if (_binaryData == null)
                return;

            // A null Path or Filename binds as NULL, and SQL equality never matches NULL, so in
            // that case no row is deleted.
            if (_overwrite == true)
            {
                using (var cmd2 = connection.CreateCommand())
                {
                    cmd2.CommandText = "DELETE FROM file_entries WHERE path=@path AND filename=@filename";
                    cmd2.Parameters.AddWithValue("@path", (object)Path ?? DBNull.Value);
                    cmd2.Parameters.AddWithValue("@filename", (object)Filename ?? DBNull.Value);
                    cmd2.ExecuteNonQuery();
                }
            }

            // Compression happens at insert time, so data_length records the stored size and
            // uncompressed_length the original, for example 300 and 1000.
            var data = IsCompressed ? _binaryData.Compress() : _binaryData;

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
                            INSERT INTO file_entries 
                                (created, path,loglevel,filetype,filename,is_compressed,uncompressed_length,data_length,data)
                            VALUES
                                (@created, @path,@loglevel,@filetype,@filename,@is_compressed,@uncompressed_length,@data_length,@data)
                        ";
                cmd.Parameters.AddWithValue("@created", DateCreated);
                cmd.Parameters.AddWithValue("@path", (object)Path ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@loglevel", (object)LogLevel ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@filetype", (object)FileType ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@filename", (object)Filename ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@is_compressed", IsCompressed);
                cmd.Parameters.AddWithValue("@uncompressed_length", Size);
                cmd.Parameters.AddWithValue("@data_length", data.Length);
                cmd.Parameters.AddWithValue("@data", data);
                cmd.ExecuteNonQuery();
            }
        }
        catch(Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// IF NOT EXISTS makes this safe to call repeatedly; the columns must stay in step with
    /// InsertTable, the reader constructor and the GetDetails select list.
    /// </summary>
    public void CreateTable(SqliteConnection connection)
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS file_entries (
		            created DateTime,
                    path text,
	                loglevel text,
	                filetype text,
	                filename text,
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
        return "Attachments";
    }

    public List<string> GetNavigationPaths(SqliteConnection sqliteConnection)
    {
        // Each distinct path appears once, in the order SQLite returns them.
        return sqliteConnection.ReadAllAsString(@"SELECT DISTINCT path FROM file_entries");
    }

    public List<IArchiveLogEntry> GetDetails(SqliteConnection sqliteConnection, string path=null, string name=null)
    {
        var whereClause = String.Empty;
        // Doubling single quotes keeps a value inside its SQL literal, so a'b becomes a''b.
        path = path?.Replace("'", "''");
        name = name?.Replace("'", "''");

        // The filters combine with AND when both are given; with neither, every row is returned.
        if (path != null && name != null)
            whereClause = $"WHERE path='{path}' AND filename='{name}'";        
        else if (name != null)
            whereClause = $"WHERE filename='{name}'";        
        else if (path != null)
            whereClause = $"WHERE path='{path}'";        

        // The blob column is left out, so a listing carries only metadata and each entry's content
        // is fetched later through GetFileData.
        string sql = @"SELECT rowid,created,path,loglevel,filetype,filename,is_compressed,uncompressed_length FROM file_entries " +whereClause;
        var result = sqliteConnection.ReadAllAsType<ArchiveLogFileEntry>(sql).ToList<IArchiveLogEntry>();
        for(int entryNo=0;entryNo<result.Count;entryNo++)
        {
            // Numbering restarts for each call: three rows get 1, 2 and 3 in result order.
            result[entryNo].EntryId = entryNo + 1;            
        }
        return result;
    }

    public void SetContent<T>(T item)
    {
        // Uses the shared known-types settings, the same ones GetContent<T> reads with, so the
        // JSON round-trips.
        var json = JsonConvert.SerializeObject(item, KnownTypesBinder.JsonSettings);
        var data = Encoding.UTF8.GetBytes(json);
        SetFileData(data);
    }

    public void SetContent(string data)
    {        
        SetFileData(Encoding.UTF8.GetBytes(data));
    }

    public T GetContent<T>() where T : class
    {
        var data = GetFileData();
        // A null blob yields null, the default for a class, instead of a deserialisation error.
        if (data == null)
            return default;

        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data), KnownTypesBinder.JsonSettings);
    }

    public string GetContent()
    {
        var data = GetFileData();
        if (data == null)
            return null;

        return Encoding.UTF8.GetString(data);
    }
}
