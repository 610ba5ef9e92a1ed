/*
 * Item and folder storage addressed by string paths: existence checks, listing with or without
 * metadata, typed or raw reads and writes, renames and deletes, plus zip restore, import and
 * export.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Utils.Logging;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Service;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Storage
{
    public interface IRepositoryStorageService
    {
        bool ItemExists(string filename);
        List<string> GetFolders(string folderName);
        List<StorageItem> GetFoldersWithMetadata(string folderName);
        List<string> GetItemNames(string folderName);
        List<T> GetItems<T>(string folderName);
        List<StorageItem> GetItems(string folderName);
        StorageItem GetItemMetadata(string filePath);
        /// <summary>
        /// The new() constraint requires T to have a public parameterless constructor.
        /// </summary>
        T GetItemOrCreate<T>(string filename) where T : new();
        T GetItem<T>(string filename);
        Stream GetItemAsStream(string filename, StreamFactory streamFactory);
        string GetItemAsString(string filename);
        bool AtomicCreateItem(string filename, string data);
        void SetItem<T>(string filename, T model);

        void DeleteItem(string filename);
        void DeleteFolder(string folderName);
        void Restore(ZipArchive zip, string folderName);
        void WriteToFile(string databaseEntry, string targetPath);

        void ClearCache(string segmentWritebackHistory);

        /// <summary>
        /// Returns a bool while RenameFolder returns nothing, so only item renames give the caller
        /// a result.
        /// </summary>
        bool RenameItem(string filename, string newName);

        void CreateFolder(string folderPath);

        void RenameFolder(string folderPath, string newName);

        /// <summary>
        /// The whole zip comes back as one byte array held in memory.
        /// </summary>
        byte[] GetZippedFilesAsBytes(List<string> filenames);
        /// <summary>
        /// This is the only asynchronous member; the explicit public is already the default for
        /// interface members.
        /// </summary>
        public Task ImportZipStream(Stream zipStream, string targetFolder);
    }
}
