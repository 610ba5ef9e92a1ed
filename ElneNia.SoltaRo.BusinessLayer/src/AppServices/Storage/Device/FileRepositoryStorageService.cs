/*
 * Stores repository items as files under a base folder taken from the path service at
 * construction, and maps each slash- or backslash-separated name to a path beneath that folder.
 * Text reads go through a repository cache keyed by the unexpanded name, and the constructor gives
 * that cache a marker callback based on each file's last-write time. Writes and deletions clear
 * the cached entry, report to an optional audit service, and then touch the disk; objects are
 * stored as JSON with the shared known-types settings. Most file operations share one lock object,
 * and zip helpers either pack files into a byte array or extract an uploaded archive into a
 * folder.
 */
using System.IO.Compression;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

using Microsoft.Extensions.Logging;

public class FileRepositoryStorageService : IRepositoryStorageService
{
    /// <summary>
    /// Root that every ExpandFilePath result is combined with; read once in the constructor.
    /// </summary>
    private readonly string _baseFolder;
    private readonly IRepositoryCacheService _repositoryCacheService;
    private readonly IAuditServiceFactory _auditServiceFactory;
    /// <summary>
    /// One monitor per instance for the locked methods; C# locks are reentrant, so SetItem and
    /// DeleteItem can call GetItemAsString while already holding it.
    /// </summary>
    private readonly object _lock = new();
    private readonly ILogger _logger;

    public FileRepositoryStorageService(IRepoPathService repoPathService,
        IRepositoryCacheService repositoryCacheService, IAuditServiceFactory auditServiceFactory = null,
        ILogger<IRepositoryStorageService> logger = default)
    {
        _baseFolder = repoPathService.GetRepoPath();
        _repositoryCacheService = repositoryCacheService;
        _auditServiceFactory = auditServiceFactory;
        // When no logger is passed, the null default goes to GetLoggerOrDefault.
        _logger = logger.GetLoggerOrDefault<IRepositoryStorageService>();

        // Hands the cache a callback that returns a file's last-write time as a round-trip "O"
        // string.
        _repositoryCacheService.GetCacheMarker = GetFileCacheMarker;

        _logger.LogConstruction(this, new()
        {
            ["BaseFolder"] = _baseFolder,
        });
    }

    public bool ItemExists(string filename)
    {
        lock (_lock)
        {
            // File.Exists is false for directories, so a folder name gives false here.
            return File.Exists(ExpandFilePath(filename));
        }
    }

    public List<string> GetFolders(string folderName)
    {
        var fullPath = ExpandFilePath(folderName);
        if (!Directory.Exists(fullPath))
        {
            return new List<string>();
        }

        // Only immediate subfolders are listed, by last segment: base/a/b gives "b".
        return Directory.GetDirectories(fullPath)
            .Select(Path.GetFileName)
            .ToList();
    }

    public List<string> GetItemNames(string folderName)
    {
        var fullPath = ExpandFilePath(folderName);
        if (!Directory.Exists(fullPath))
        {
            return new List<string>();
        }

        return Directory.GetFiles(fullPath)
            .Select(Path.GetFileName)
            .ToList();
    }

    /// <summary>
    /// GetItem yields default for missing or unreadable files, and the Where drops those, so one
    /// corrupt file is logged and skipped rather than failing the whole list.
    /// </summary>
    public List<T> GetItems<T>(string folderName)
    {
        lock (_lock)
        {
            return GetItemNames(folderName)
                .Select(filename => GetItem<T>(folderName + "/" + filename))
                .Where(x => x != null)
                .ToList();
        }
    }

    public List<StorageItem> GetFoldersWithMetadata(string folderName)
    {
        var fullPath = ExpandFilePath(folderName);
        if (!Directory.Exists(fullPath))
        {
            return new List<StorageItem>();
        }

        // Path holds the folder name as the caller gave it, not the expanded path; HasSubFolders
        // lists each child directory once more.
        return Directory.GetDirectories(fullPath)
            .Select(x => new StorageItem
            {
                IsFolder = true,
                Name = Path.GetFileName(x),
                Path = folderName,
                MimeType = null,
                Size = null,
                HasSubFolders = Directory.GetDirectories(x).Length > 0,
                DateCreatedUtc = Directory.GetCreationTimeUtc(x),
                DateModifiedUtc = Directory.GetLastWriteTimeUtc(x),
                FileProperties = null
            })
            .ToList();
    }

    public List<StorageItem> GetItems(string folderName)
    {
        var fullPath = ExpandFilePath(folderName);
        if (!Directory.Exists(fullPath))
        {
            return new List<StorageItem>();
        }

        return Directory.GetFiles(fullPath)
            .Select(x =>
            {
                var fileInfo = new FileInfo(x);
                return new StorageItem
                {
                    IsFolder = false,
                    Name = Path.GetFileName(x),
                    Path = folderName,
                    MimeType = ContentTypeUtil.Instance.GetMimeType(fileInfo.Name),
                    Size = fileInfo.Length,
                    HasSubFolders = false,
                    DateCreatedUtc = fileInfo.CreationTimeUtc,
                    DateModifiedUtc = fileInfo.LastWriteTimeUtc,
                    FileProperties = null
                };
            })
            .ToList();
    }

    public StorageItem GetItemMetadata(string filePath)
    {
        var metaInfo = new FileInfo(ExpandFilePath(filePath));
        if (!metaInfo.Exists)
        {
            // Unlike the other read methods, a missing file throws here instead of returning null.
            throw new Exception($"File '{filePath}' does not exist.");
        }

        return new StorageItem
        {
            IsFolder = false,
            Name = metaInfo.Name,
            Path = Path.GetDirectoryName(filePath),
            MimeType = ContentTypeUtil.Instance.GetMimeType(metaInfo.Name),
            Size = metaInfo.Length,
            HasSubFolders = false,
            DateCreatedUtc = metaInfo.CreationTimeUtc,
            DateModifiedUtc = metaInfo.LastWriteTimeUtc,
            FileProperties = null
        };
    }

    public T GetItemOrCreate<T>(string filename) where T : new()
    {
        // Read without GetItem's catch: an item that exists but cannot be read or deserialized
        // throws here instead of being taken as missing and overwritten with a new one.
        var fileData = GetItemAsString(filename);
        // A file that holds the JSON literal null also deserializes to null, so it is replaced
        // with a new instance as well.
        var output = fileData == null ? default : JsonConvert.DeserializeObject<T>(fileData, KnownTypesBinder.JsonSettings);
        if (output == null)
        {
            output = new();
            // SetItem writes the new object, caches it, and audits it as an addition, or as a
            // change if the file existed.
            SetItem(filename, output);
        }

        return output;
    }

    public T GetItem<T>(string filename)
    {
        try
        {
            var fileData = GetItemAsString(filename);
            // A missing file returns default without parsing, and any read or parse exception is
            // logged and also returns default, so callers cannot tell a corrupt item from an
            // absent one.
            return fileData == null ? default : JsonConvert.DeserializeObject<T>(fileData, KnownTypesBinder.JsonSettings);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Failed deserializing model {filename}");
            return default;
        }
    }

    public Stream GetItemAsStream(string filename, StreamFactory streamFactory)
    {
        filename = ExpandFilePath(filename);
        if (!File.Exists(filename))
        {
            return null;
        }

        lock (_lock)
        {
            // The stream comes from the caller's factory and bypasses the text cache; it is
            // returned open.
            var outputStream = streamFactory.CreateStream();
            outputStream.LoadFromFile(filename);

            return outputStream;
        }
    }

    public string GetItemAsString(string filename)
    {
        var expandedPath = ExpandFilePath(filename);
        if (!File.Exists(expandedPath))
        {
            return null;
        }
        lock (_lock)
        {
            // The cache key is the unexpanded name, the same key SetItem and ClearCache use, so
            // "a/b" and "a\\b" are separate entries.
            var fileData = _repositoryCacheService.GetFileFromCache(filename);


            if (fileData != null)
            {
                return fileData;
            }
            else
            {
                // Disk is read only on a cache miss, and the text is then cached for later reads.
                fileData = File.ReadAllText(expandedPath);
                _repositoryCacheService.SetFileToCache(filename, fileData);
                return fileData;
            }
        }
    }

    public bool RenameItem(string filename, string newName)
    {
        lock (_lock)
        {
            var expandedPath = ExpandFilePath(filename);
            // Parent folders of both source and target are created first, so a rename can move
            // into a folder that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(expandedPath));

            var expandedNewName = ExpandFilePath(newName);
            Directory.CreateDirectory(Path.GetDirectoryName(expandedNewName));

            try
            {
                // A file is tried before a directory; a name that is neither falls through and
                // returns false.
                if (File.Exists(expandedPath))
                {
                    File.Move(expandedPath, expandedNewName);

                    return true;
                }
                else if (Directory.Exists(expandedPath))
                {
                    Directory.Move(expandedPath, expandedNewName);
                    return true;
                }

                _repositoryCacheService.ClearCache(filename);
            }
            catch (Exception)
            {
                // Any failed move, such as File.Move onto an existing file, returns false instead
                // of throwing.
                return false;
            }

            return false;
        }
    }

    public void RenameFolder(string folderPath, string newName)
    {
        // RenameItem's success flag is discarded here.
        RenameItem(folderPath, newName);
    }

    public bool AtomicCreateItem(string filename, string data)
    {
        lock (_lock)
        {
            var expandedPath = ExpandFilePath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(expandedPath));

            // The existence check and the write both sit inside the lock, so two calls on this
            // instance cannot both create the same item; the loser gets false.
            if (File.Exists(expandedPath))
            {
                return false;
            }

            try
            {
                // FileShare.Delete lets other handles delete the file while it is being written.
                using (
                    var sw = new FileStream(expandedPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Delete)
                )
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(data);
                    sw.Write(bytes, 0, bytes.Length);

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public void SetItem<T>(string filename, T data)
    {
        // The audit service is fetched outside the lock; without a factory, audit stays null and
        // every audit call is skipped.
        var audit = _auditServiceFactory?.GetAuditService();

        lock (_lock)
        {
            var expandedPath = ExpandFilePath(filename);
            // Existence is recorded before any write, because it decides between logging a change
            // and logging an addition.
            var existingEntry = File.Exists(expandedPath);

            Directory.CreateDirectory(Path.GetDirectoryName(expandedPath));
            // Clearing first makes the GetItemAsString calls below read the old content from disk
            // rather than a stale cache entry.
            _repositoryCacheService.ClearCache(filename);

            switch (data)
            {
                case string serializedString:
                {
                    if (existingEntry)
                    {
                        // The previous text is read for the audit before WriteAllText replaces it.
                        audit?.LogChange(filename, GetItemAsString(filename), serializedString);
                    }
                    else
                    {
                        audit?.LogAddition(filename, serializedString);
                    }

                    File.WriteAllText(expandedPath, serializedString);
                    _repositoryCacheService.SetFileToCache(filename, serializedString);
                    return;
                }
                case Stream fileStream:
                    // Streams are written without auditing or caching; the cache was cleared
                    // above, so the next text read goes to disk.
                    fileStream.SaveToFile(expandedPath);
                    return;
                default:
                {
                    var serializedString = JsonConvert.SerializeObject(data, KnownTypesBinder.JsonSettings);
                    var existingItem = GetItemAsString(filename);

                    // An identical serialization writes nothing and logs no audit, leaving the
                    // timestamp unchanged; for a new file existingItem is null, so the check never
                    // matches.
                    if (serializedString == existingItem)
                    {
                        return;
                    }

                    if (existingEntry)
                    {
                        try
                        {
                            // The audit gets typed old and new objects where possible; if the old
                            // JSON does not fit T, the raw strings are logged instead.
                            var existingData = JsonConvert.DeserializeObject<T>(existingItem, KnownTypesBinder.JsonSettings);

                            audit?.LogChange(filename, existingData, data);
                        }
                        catch (Exception)
                        {
                            audit?.LogChange(filename, existingItem, serializedString);
                        }
                    }
                    else
                    {
                        audit?.LogAddition(filename, data);
                    }

                    File.WriteAllText(expandedPath, serializedString);
                    _repositoryCacheService.SetFileToCache(filename, serializedString);
                    break;
                }
            }
        }
    }

    public void CreateFolder(string folderPath)
    {
        var expandedPath = ExpandFilePath(folderPath);
        if (expandedPath == null)
        {
            return;
        }

        lock (_lock)
        {
            if (!Directory.Exists(expandedPath))
            {
                Directory.CreateDirectory(expandedPath);
            }
        }
    }

    public void DeleteItem(string filename)
    {
        var audit = _auditServiceFactory?.GetAuditService();

        // The cache is cleared before the lock is taken.
        _repositoryCacheService.ClearCache(filename);
        var expandedPath = ExpandFilePath(filename);

        lock (_lock)
        {
            if (File.Exists(expandedPath))
            {
                try
                {
                    // Only names ending in .json, in any case, are parsed for the audit record;
                    // other files log their name as the deleted value.
                    if (expandedPath.ToLower().EndsWith(".json"))
                    {
                        var fileData = GetItemAsString(filename);
                        // Deserialized without a target type, so the audit gets whatever the
                        // known-types settings produce.
                        var item = JsonConvert.DeserializeObject(fileData, KnownTypesBinder.JsonSettings);

                        audit?.LogDeletion(filename, item);
                    }
                    else
                    {
                        audit?.LogDeletion(filename, filename);
                    }
                }
                catch (Exception)
                {
                    // If parsing fails, the raw text is logged, and the delete still goes ahead.
                    var filedata = GetItemAsString(filename);
                    audit?.LogDeletion(filename, filedata);
                }

                File.Delete(expandedPath);
            }
        }
    }

    public void DeleteFolder(string folderName)
    {
        var audit = _auditServiceFactory?.GetAuditService();

        _repositoryCacheService.ClearCache(folderName);

        lock (_lock)
        {
            var fullPath = ExpandFilePath(folderName);
            if (Directory.Exists(fullPath))
            {
                // The delete is recursive, and the audit records the expanded path, whereas
                // DeleteItem records the relative name.
                Directory.Delete(fullPath, true);
                audit?.LogDeletion(fullPath, fullPath);
            }
        }
    }

    public void Restore(ZipArchive zip, string folderName)
    {
        // The whole cache is cleared, because a restore can replace any number of entries.
        _repositoryCacheService.ClearCache();

        // For entries whose names contain backslashes, the first segment is created as a folder
        // under folderName, which is used as given and not expanded under the base folder.
        zip.Entries.Where(o => o.FullName.Contains('\\'))
            .ToList()
            .ForEach(o =>
            {
                Directory.CreateDirectory(
                    Path.Combine(folderName, o.FullName.Split('\\').First()));
            });
        // Entries with an empty Name (folder entries) and names without an extension are skipped.
        zip.Entries.Where(o => o.Name != string.Empty && Path.HasExtension(o.FullName)).ToList()
            .ForEach(e =>
            {
                // Backslashes become slashes and leading slashes are trimmed so Path.Combine does
                // not treat the entry as rooted; "\\data\\x.json" lands at folderName/data/x.json
                // and overwrites an existing file.
                var target = Path.Combine(folderName, e.FullName.Replace('\\', '/').TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                e.ExtractToFile(target, true);
            });
    }

    public void WriteToFile(string databaseEntry, string targetPath)
    {
        var localPath = ExpandFilePath(databaseEntry);
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

        // The source is resolved under the base folder but the target is used as given; File.Copy
        // without overwrite throws if the target exists.
        File.Copy(localPath, targetPath);
    }

    public void ClearCache(string path)
    {
        _repositoryCacheService.ClearCache(path);
    }

    private string ExpandFilePath(string filename)
    {
        // Both separator kinds are normalized, so "a/b\\c.json" maps to base/a/b/c.json on any
        // platform; a rooted name replaces the base, since Path.Combine returns the second path
        // when it is rooted.
        return Path.Combine(_baseFolder, filename.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
    }

    private string GetFileCacheMarker(string filename)
    {
        // Local last-write time in round-trip format, so any write to the file changes the marker.
        return new FileInfo(ExpandFilePath(filename)).LastWriteTime.ToString("O");
    }

    public byte[] GetZippedFilesAsBytes(List<string> filenames)
    {
        lock (_lock)
        {
            using var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream alive after the archive is disposed; disposing the
            // archive writes the zip directory, so it must close before ToArray.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var filename in filenames)
                {
                    var expandedPath = ExpandFilePath(filename);
                    zip.CreateEntryFromAny(expandedPath, "");
                }
            }

            ms.Flush();
            ms.Rewind();

            return ms.ToArray();
        }
    }

    public async Task ImportZipStream(Stream zipStream, string targetFolder)
    {
        var expandedTargetFolder = ExpandFilePath(targetFolder);
        CreateFolder(expandedTargetFolder);

        // The upload is first written to a sibling file named after the target folder plus ".zip".
        var fs = new FileStream(expandedTargetFolder + ".zip", FileMode.Create);

        try
        {
            await zipStream.CopyToAsync(fs);
            using var zip = new ZipArchive(fs);
            // ExtractToDirectory without the overwrite flag fails if any extracted file already
            // exists.
            zip.ExtractToDirectory(expandedTargetFolder);
        }
        finally
        {
            if (fs != null)
            {
                // Disposal in finally releases the file handle even when copying or extraction
                // throws.
                await fs.DisposeAsync();
            }
        }

        // This is reached only after extraction succeeds; an exception leaves the temporary
        // archive on disk.
        DeleteItem(expandedTargetFolder + ".zip");
    }
}
