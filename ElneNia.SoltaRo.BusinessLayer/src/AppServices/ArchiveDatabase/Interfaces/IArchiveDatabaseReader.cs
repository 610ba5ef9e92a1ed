using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.ArchiveDatabase.Interfaces
{
    /// <summary>
    /// Read access to an archive log database; filters left null are not applied.
    /// </summary>
    public interface IArchiveDatabaseReader : IArchiveDatabaseFile
    {
        /// <summary>
        /// Is Database Accessible
        /// </summary>
        bool IsReadAvailable { get; }
        
        /// <summary>
        /// Get HAR Entries
        /// </summary>
        List<IArchiveLogHarEntry> GetHarEntries(string path = null, string name = null);
        
        /// <summary>
        /// Get File Entries
        /// </summary>
        List<IArchiveLogFileEntry> GetFileEntries(string path = null, string name = null, bool includeDescendants = false);
        
        /// <summary>
        /// Get Message Entries
        /// </summary>
        List<IArchiveLogMessageEntry> GetMessageEntries(string path = null, string name = null, bool includeDescendants = false);
        
        /// <summary>
        /// Update Database
        /// </summary>
        /// <param name="item"></param>
        /// <param name="path"></param>
        /// <param name="filename"></param>
        /// <typeparam name="T"></typeparam>
        void UpdateFile<T>(string path, string filename, T item);

        /// <summary>
        /// Get File
        /// </summary>
        /// <param name="path"></param>
        /// <param name="filename"></param>
        /// <typeparam name="T"></typeparam>
        T GetFile<T>(string path, string filename) where T : class;
    }
}
