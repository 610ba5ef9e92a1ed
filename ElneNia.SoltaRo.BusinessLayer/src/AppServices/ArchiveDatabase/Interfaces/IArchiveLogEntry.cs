using System.Collections.Generic;
using System;
using Microsoft.Data.Sqlite;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces
{
    /// <summary>
    /// Archive Log Entry
    /// </summary>
    public interface IArchiveLogEntry
    {
        /// <summary>
        /// Row Id
        /// </summary>
        int RowId { get; }

        /// <summary>
        /// Log Database
        /// </summary>
        string DatabaseFile { get; set; } 
        
        /// <summary>
        /// Log Path
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Create Date
        /// </summary>
        DateTime DateCreated { get; }

        /// <summary>
        /// Insert Table
        /// </summary>
        /// <param name="connection"></param>
        void InsertTable(SqliteConnection connection);
        /// <summary>
        /// Create Table
        /// </summary>
        /// <param name="connection"></param>
        void CreateTable(SqliteConnection connection);

        /// <summary>
        /// Get Entry Log Type Name
        /// </summary>
        /// <returns></returns>
        string GetLogTypeName();

        /// <summary>
        /// Should this be Saved in a Transaction
        /// </summary>
        bool AllowTransaction { get; }

        /// <summary>
        /// Id of the entry, kept apart from the SQLite RowId.
        /// </summary>
        int EntryId { get; set; }

        /// <summary>
        /// Get all Navigation Paths
        /// </summary>
        /// <param name="connection"></param>
        List<string> GetNavigationPaths(SqliteConnection connection);
        
        /// <summary>
        /// Reads the entries of this type, optionally filtered by path and name.
        /// </summary>
        List<IArchiveLogEntry> GetDetails(SqliteConnection connection, string path = null, string name = null);
    }
}
