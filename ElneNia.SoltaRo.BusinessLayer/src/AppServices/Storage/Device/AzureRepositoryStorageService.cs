/*
 * Keeps repository items as blobs in one Azure container per customer, and builds a fresh
 * container client from a SAS token on every access. Text and objects go through the cache
 * service. Reads check the cache before downloading, and writes clear the entry, upload, then
 * cache the uploaded string or JSON. Stream uploads are not cached. Folders exist only as
 * "/"-separated name prefixes: listings query one level at a time, and an empty folder survives as
 * a hidden placeholder blob. Renames copy each blob and then delete the original. Zip import,
 * restore and export walk blob prefixes through the same SetItem and download paths.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device
{
    public class AzureRepositoryStorageService : IRepositoryStorageService
    {
        private readonly ICustomerInfoProvider _customerInfoProvider;
        private readonly ICloudConfiguration _cloudConfiguration;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Shared by every read and write below: entries are cleared before a blob changes and
        /// filled after a string or JSON upload or download.
        /// </summary>
        private readonly IRepositoryCacheService _repositoryCacheService;
        private readonly ICustomerSecureTokenService _secureTokenService;

        /// <summary>
        /// Name of the empty blob CreateFolder writes so that a folder holding nothing else still
        /// shows up as a prefix; item listings and zip export filter it out by its last path
        /// segment.
        /// </summary>
        private const string _emptyFolderPlaceHolder = "$$$.$$$";

        public AzureRepositoryStorageService(ICustomerInfoProvider customerInfoProvider, ICloudConfiguration cloudConfiguration, IRepositoryCacheService repositoryCacheService,
            ICustomerSecureTokenService secureTokenService,
            Microsoft.Extensions.Logging.ILogger<IRepositoryStorageService> logger = null)
        {
            _customerInfoProvider = customerInfoProvider;
            _cloudConfiguration = cloudConfiguration;
            _logger = LogUtils.GetLoggerOrDefault(logger);
            _repositoryCacheService = repositoryCacheService;
            _secureTokenService = secureTokenService;

            // Hands the cache service a way to read a blob's current marker (its ETag), see
            // GetCacheMarkerFromFilename; what the cache does with it is up to that service.
            _repositoryCacheService.GetCacheMarker = GetCacheMarkerFromFilename;

            _logger.LogConstruction(this);
        }

        public bool ItemExists(string filename)
        {

            _logger.LogCall(this, nameof(filename), filename);
            try
            {
                var blob = GetBlobClient(filename);

                return blob.Exists();

            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error determining if item '{filename}' exists.");
                throw new Exception($"Error determining if item '{filename}' exists.", e);
            }
        }
        public List<StorageItem> GetFoldersWithMetadata(string folderName)
        {
            _logger.LogCall(this, nameof(folderName), folderName);
            try
            {
                var filePath = ExpandVariables(folderName);
                // Normalises the folder to end in one "/", so "a/b" and "a/b/" both give "a/b/",
                // and an empty name lists the container root.
                var prefix = string.IsNullOrEmpty(filePath) ? string.Empty : filePath.TrimEnd('/') + "/";
                var containerClient = GetBlobContainerClient();
                // With "/" as delimiter the listing stops one level down: deeper blobs come back
                // as prefix entries, which is what the IsPrefix filter keeps as subfolders.
                var items = containerClient.GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, "/", prefix);
                return items
                    .Where(x => x.IsPrefix)
                    .Select(x =>
                    {
                        // A prefix "a/b/c/" splits to [a, b, c], giving Name "c" and Path "a/b";
                        // HasSubFolders is always false here because nothing below the folder is
                        // queried.
                        var parts = x.Prefix.TrimEnd('/').Split('/');
                        return new StorageItem
                        {
                            IsFolder = true,
                            Name = parts.Last(),
                            Path = String.Join('/', parts.Take(parts.Length - 1)),
                            HasSubFolders = false,
                            FileProperties = new Dictionary<string, string>(),
                        };
                    }).ToList();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting folders '{folderName}'.");
                throw new Exception($"Error getting folders '{folderName}'.", e);
            }
        }

        public List<string> GetFolders(string folderName)
        {
            _logger.LogCall(this, nameof(folderName), folderName);
            try
            {
                var filePath = ExpandVariables(folderName);
                var prefix = string.IsNullOrEmpty(filePath) ? string.Empty : filePath.TrimEnd('/') + "/";
                var containerClient = GetBlobContainerClient();
                var items = containerClient.GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, "/", prefix);
                // Only the last segment is returned, so "a/b/c/" under folder "a/b" yields just
                // "c".
                return items
                    .Where(x => x.IsPrefix)
                    .Select(x => x.Prefix.TrimEnd('/').Split('/').Last()).ToList();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting folders '{folderName}'.");
                throw new Exception($"Error getting folders '{folderName}'.", e);
            }
        }

        public List<string> GetItemNames(string folderName)
        {
            _logger.LogCall(this, nameof(folderName), folderName);
            try
            {
                var filePath = ExpandVariables(folderName);
                var prefix = string.IsNullOrEmpty(filePath) ? string.Empty : filePath.TrimEnd('/') + "/";
                // Only blobs directly inside the folder are kept, and deeper blobs are left out
                // because they come back as prefixes; the placeholder is dropped by comparing the
                // last segment.
                return GetBlobContainerClient().GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, "/", prefix).Where(x => x.IsBlob)
                    .Where(x => x.Blob.Name.Split('/').Last() != _emptyFolderPlaceHolder)
                    .Select(x => x.Blob.Name.Split('/').Last()).ToList();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting items '{folderName}'.");
                throw new Exception($"Error getting items '{folderName}'.", e);
            }
        }
        // Get everything
        public List<T> GetItems<T>(string folderName)
        {
            _logger.LogCall(this, nameof(folderName), folderName);
            try
            {
                // Each name is then read on its own through GetItem, so every file goes through
                // the cache, and a file that fails to deserialize aborts the whole list.
                var items = GetItemNames(folderName);
                // ExpandVariables is applied inside GetItem, so the folder name is joined without
                // it here. Items whose JSON is "null" are dropped.
                var prefix = string.IsNullOrEmpty(folderName) ? string.Empty : folderName.TrimEnd('/') + "/";
                return items.Select(filename => GetItem<T>(prefix + filename)).Where(x => x != null).ToList();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting items '{folderName}'.");
                throw new Exception($"Error getting items '{folderName}'.", e);
            }
        }

        public List<StorageItem> GetItems(string folderName)
        {
            _logger.LogCall(this, nameof(folderName), folderName);
            try
            {
                var filePath = ExpandVariables(folderName);
                var prefix = string.IsNullOrEmpty(filePath) ? string.Empty : filePath.TrimEnd('/') + "/";
                return GetBlobContainerClient().GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, "/", prefix).Where(x => x.IsBlob)
                    .Select(x =>
                    {
                        // A blob "a/b/x.json" gives Name "x.json" and Path "a/b"; missing created
                        // or modified times fall back to DateTime.MinValue.
                        var parts = x.Blob.Name.TrimEnd('/').Split('/').ToList();
                        return new StorageItem
                        {
                            IsFolder = false,
                            Name = parts.Last(),
                            Path = String.Join('/', parts.Take(parts.Count - 1)),
                            MimeType = x.Blob.Properties.ContentType,
                            Size = x.Blob.Properties.ContentLength,
                            HasSubFolders = false,
                            DateCreatedUtc = x.Blob.Properties.CreatedOn?.UtcDateTime ?? DateTime.MinValue,
                            DateModifiedUtc = x.Blob.Properties.LastModified?.UtcDateTime ?? DateTime.MinValue,
                            FileProperties = new Dictionary<string, string>()
                        };
                    })
                    .Where(x => x.Name != _emptyFolderPlaceHolder).ToList();

            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting items '{folderName}'.");
                throw new Exception($"Error getting items '{folderName}'.", e);
            }
        }

        public T GetItemOrCreate<T>(string filename) where T : new()
        {
            _logger.LogCall(this, nameof(filename), filename);
            // A missing blob, or one whose JSON is "null", gives null here. A new default instance
            // is then written back through SetItem, so later calls find it.
            var item = GetItem<T>(filename);
            if (item == null)
            {
                item = new T();
                SetItem(filename, item);
            }
            return item;
        }

        public T GetItem<T>(string filename)
        {
            _logger.LogCall(this, nameof(filename), filename);
            try
            {

                // Goes through the cache-aware string reader; null there means the blob does not
                // exist.
                var stringData = GetItemAsString(filename);
                if (stringData == null)
                {
                    return default(T);
                }

                // Uses the same serializer settings as SetItem's default branch, so objects
                // written there read back with their known types.
                return JsonConvert.DeserializeObject<T>(stringData, KnownTypesBinder.JsonSettings);

            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting item '{filename}'.");
                throw new Exception($"Error getting item '{filename}'.", e);
            }
        }

        public Stream GetItemAsStream(string filename, StreamFactory streamFactory)
        {
            _logger.LogCall(this, nameof(filename), filename);
            try
            {
                // Unlike GetItemAsString, this path never touches the cache and always downloads
                // the blob.
                var blob = GetBlobClient(filename);


                if (!blob.Exists())
                {
                    return null;
                }

                var download = blob.Download();

                // The caller's factory decides what kind of stream holds the content, and the
                // returned stream belongs to the caller.
                var stream = streamFactory.CreateStream();

                download.Value.Content.CopyTo(stream);
                // Rewinds after the copy so the caller reads from the start; a non-seekable stream
                // is returned at its end position.
                if (stream.CanSeek)
                {
                    stream.Seek(0, SeekOrigin.Begin);
                }

                return stream;

            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting item '{filename}'.");
                throw new Exception($"Error getting item '{filename}'.", e);
            }
        }
        public string GetItemAsString(string filename)
        {
            _logger.LogCall(this, nameof(filename), filename);
            try
            {
                // The client is built before the cache lookup, so a missing customer id throws
                // even when the file is cached.
                var blob = GetBlobClient(filename);
                // The cache is keyed by the name exactly as passed in.
                var result = _repositoryCacheService.GetFileFromCache(filename);
                if (result == null)
                {

                    if (!blob.Exists())
                    {
                        return null;
                    }

                    var download = blob.Download();
                    result = download.Value.Content.ReadContents();
                    // Only a successful download fills the cache; a missing blob returns null and
                    // caches nothing.
                    _repositoryCacheService.SetFileToCache(filename, result);
                }

                return result;

            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error getting item '{filename}'.");
                throw new Exception($"Error getting item '{filename}'.", e);
            }
        }

        public StorageItem GetItemMetadata(string filePath)
        {
            // No existence check or wrapping here: a missing blob makes GetProperties throw the
            // SDK's request exception instead of returning null.
            var blob = GetBlobClient(filePath);
            var properties = blob.GetProperties().Value;
            // Name is taken from the last segment, while Path keeps the whole path as passed, name
            // included, unlike the listing methods, which put only the parent there.
            var filename = ExpandVariables(filePath);
            return new StorageItem
            {
                IsFolder = false,
                Name = filename.Split('/').Last(),
                Path = filePath,
                MimeType = properties.ContentType,
                Size = properties.ContentLength,
                HasSubFolders = false,
                DateCreatedUtc = properties.CreatedOn.UtcDateTime,
                DateModifiedUtc = properties.LastModified.UtcDateTime,
                FileProperties = null
            };
        }

        public bool RenameItem(string filename, string newName)
        {
            // Both names are full paths within the container, so newName may move the blob to
            // another folder.
            _logger.LogCall(this, filename.Into(nameof(filename)).And(newName.Into(nameof(newName))));

            var blob = GetBlobClient(filename);
            if (!blob.Exists())
            {
                return false;
            }

            var copyTemplate = GetBlobClient(newName);

            // Starts a server-side copy from the source blob's URI into the new name.
            var copyOperation = copyTemplate.StartCopyFromUri(blob.Uri);
            // Polls once a second until the copy finishes; the source is deleted only after that,
            // so an unfinished copy never loses data.
            while (!copyOperation.HasCompleted)
            {
                copyOperation.WaitForCompletion(TimeSpan.FromSeconds(1), default);
            }

            // False here means the source vanished between the existence check and the delete,
            // even though the copy already exists.
            if (!blob.DeleteIfExists().Value)
            {
                return false;
            }

            // Only the old name's cache entry is cleared; the new name is not cached until it is
            // read.
            _repositoryCacheService.ClearCache(filename);

            return true;
        }

        public void RenameFolder(string folderPath, string newName)
        {
            // Every blob under the old folder, the placeholder included, is moved to the same
            // relative path under the new name.
            var oldPrefix = ExpandVariables(folderPath).TrimEnd('/') + "/";
            var newPrefix = ExpandVariables(newName).TrimEnd('/') + "/";
            // A null delimiter gives a flat listing, so blobs in nested subfolders are included
            // too.
            var blobNames = GetBlobContainerClient().GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, null, oldPrefix)
                .Where(x => x.IsBlob).Select(x => x.Blob.Name).ToList();

            foreach (var blobName in blobNames)
            {
                // With oldPrefix "a/b/" and newPrefix "x/", the blob "a/b/c/d.txt" moves to
                // "x/c/d.txt"; each move is RenameItem's copy and delete, and its result is
                // ignored.
                RenameItem(blobName, newPrefix + blobName.Substring(oldPrefix.Length));
            }
        }
        public void CreateFolder(string folderPath)
        {
            _logger.LogCall(this, nameof(folderPath), folderPath);
            try
            {

                folderPath = ExpandVariables(folderPath);

                _repositoryCacheService.ClearCache(null);

                // Folder "a/b" becomes the empty blob "a/b/$$$.$$$", which makes "a/b/" appear as
                // a prefix in folder listings.
                SetItem($"{folderPath}/{_emptyFolderPlaceHolder}", new MemoryStream());
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error creating item'{folderPath}'.");
                throw new Exception($"Error creating item '{folderPath}'.", e);
            }
        }

        public bool AtomicCreateItem(string filename, string data)
        {
            _logger.LogCall(this, nameof(filename), filename);
            var blob = GetBlobClient(filename);

            if (blob.Exists()) return false;

            try
            {
                using var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(data));
                blob.Upload(memoryStream, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SetItem<T>(string filename, T data)
        {
            _logger.LogCall(this, nameof(filename), filename);
            try
            {
                var blob = GetBlobClient(filename);


                // The entry is cleared before uploading, so a failed upload cannot leave the old
                // content in the cache.
                _repositoryCacheService.ClearCache(filename);
                // The MIME type is picked from the filename and stored as the blob's Content-Type,
                // which GetItems and GetItemMetadata later report.
                var contentType = ContentTypeUtil.Instance.GetMimeType(filename);
                var httpHeaders = new BlobHttpHeaders { ContentType = contentType };

                var blobUploadOptions = new BlobUploadOptions { HttpHeaders = httpHeaders };
                // Strings are stored as raw UTF-8 and cached as given, streams are uploaded as
                // they are and left uncached, and anything else is stored and cached as JSON.
                switch (data)
                {
                    case string stringData:
                        {
                            using var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(stringData));
                            // With no conditions in the options, an existing blob of that name is
                            // overwritten.
                            blob.Upload(memoryStream, blobUploadOptions);
                            _repositoryCacheService.SetFileToCache(filename, stringData);
                            break;
                        }

                    case Stream stream:
                    {
                        try
                        {
                            // A stream that cannot seek throws here; the error is logged and the
                            // upload goes on from the stream's current position.
                            stream.Seek(0, SeekOrigin.Begin);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Unable to set position of stream.");
                        }
                        blob.Upload(stream, blobUploadOptions);
                        break;
                    }

                    default:
                        {
                            var json = JsonConvert.SerializeObject(data, KnownTypesBinder.JsonSettings);
                            using var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json));
                            blob.Upload(memoryStream, blobUploadOptions);
                            _repositoryCacheService.SetFileToCache(filename, json);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error setting item '{filename}'.");
                throw new Exception($"Error setting item '{filename}'.", e);
            }
        }

        private string GetCacheMarkerFromFilename(string filename)
        {
            try
            {
                // Reads the blob's properties to get the ETag, which changes whenever the blob's
                // content is replaced.
                var prop = GetBlobClient(filename).GetProperties();
                return prop.Value.ETag.ToString();
            }
            catch (Exception)
            {
                // Any failure, such as a missing blob, gives a marker made from the current tick
                // count instead of an ETag.
                return $"NOETAG_{DateTime.Now.Ticks}";
            }
        }

        public void DeleteItem(string filename)
        {
            _logger.LogCall(this, nameof(filename), filename);
            try
            {
                _repositoryCacheService.ClearCache(filename);
                var blob = GetBlobClient(filename);
                // The delete result is discarded, so deleting a missing blob is not an error.
                _ = blob.DeleteIfExists();


            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error deleting item'{filename}'.");
                throw new Exception($"Error deleting item '{filename}'.", e);
            }

        }

        public void DeleteFolder(string folderPath)
        {
            _logger.LogCall(this, nameof(folderPath), folderPath);
            try
            {
                _repositoryCacheService.ClearCache(folderPath);

                var filePath = ExpandVariables(folderPath);
                // Folder "a/b" splits to [a, b]; a listed blob "a/b/c/x.txt" has segments [a, b,
                // c, x.txt], which contain both, so it is deleted.
                var parts = filePath.TrimEnd('/').Split('/');

                var containerClient = GetBlobContainerClient();

                // With a null delimiter the listing is flat, so every blob under the prefix is
                // returned, however deep. The prefix ends in "/", so "a/b" does not also match
                // blobs under "a/bc".
                var prefix = string.IsNullOrEmpty(filePath) ? string.Empty : filePath.TrimEnd('/') + "/";
                var items = containerClient.GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, null, prefix);

                foreach (var item in items)
                {
                    var storageSegments = item.Blob.Name.TrimEnd('/').Split('/');

                    // A blob is deleted only when every segment of the folder path appears among
                    // its own segments. Position is not checked, but the listing holds only blobs
                    // under the folder.
                    var allSegmentsFound = parts.All(x => storageSegments.Contains(x));
                    if (allSegmentsFound)
                    {
                        containerClient.DeleteBlobIfExists(item.Blob.Name);
                    }
                }



            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error deleting item'{folderPath}'.");
                throw new Exception($"Error deleting item '{folderPath}'.", e);
            }

        }

        public void WriteToFile(string databaseEntry, string targetPath)
        {
            _logger.LogCall(this, databaseEntry.Into(nameof(databaseEntry)).And(targetPath.Into(nameof(targetPath))));
            try
            {
                var blob = GetBlobClient(databaseEntry);
                // A missing blob makes the download throw, which is wrapped below.
                var response = blob.Download();
                // Creates the local parent directory first so the save does not fail for a missing
                // directory.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                response.Value.Content.SaveToFile(targetPath);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error writing item'{databaseEntry}'.");
                throw new Exception($"Error writing item '{databaseEntry}'.", e);
            }
        }

        public void ClearCache(string path)
        {
            _logger.LogCall(this, path.Into(nameof(path)));
            _repositoryCacheService.ClearCache(path);
        }

        /// <summary>
        /// Uploads every file of the zip under the named folder, keeping the entries' relative paths.
        /// </summary>
        public void Restore(ZipArchive zip, string folderName)
        {
            _logger.LogCall(this, folderName.Into(nameof(folderName)));
            // Called with no path before uploading, unlike the per-file clears in SetItem.
            _repositoryCacheService.ClearCache();
            // Unlike ImportZipStream, no placeholder is written, so a zip with no files leaves the
            // folder absent.
            UploadZipEntries(zip, folderName);
        }

        /// <summary>
        /// Zips the named blobs, each under its own name; a name that is no blob is taken as a
        /// folder and its blobs are zipped under the folder's name.
        /// </summary>
        public byte[] GetZippedFilesAsBytes(List<string> filenames)
        {
            _logger.LogCall(this);
            using var ms = new MemoryStream();
            // leaveOpen is true so the memory stream survives the zip's disposal. The zip must be
            // disposed first, at the end of this block, to write its directory before ToArray
            // reads the bytes.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var filename in filenames)
                {
                    var blob = GetBlobClient(filename);
                    if (blob.Exists())
                    {
                        // An existing blob becomes one entry named by its last segment, so
                        // "a/b/x.txt" is zipped as "x.txt".
                        AddBlobToZip(zip, blob, filename.Split('/').Last());
                        continue;
                    }

                    var folder = ExpandVariables(filename).TrimEnd('/');
                    // For folder "a/b/c" the parent is "a/b/", so the blob "a/b/c/d/x.txt" becomes
                    // the entry "c/d/x.txt"; a top-level folder has an empty parent.
                    var parent = folder.Contains('/') ? folder[..(folder.LastIndexOf('/') + 1)] : string.Empty;
                    // A flat listing under "folder/" picks up blobs at every depth; a name that is
                    // neither a blob nor a folder adds nothing.
                    foreach (var item in GetBlobContainerClient().GetBlobs(BlobTraits.None, BlobStates.None, folder + "/", default))
                    {
                        // Placeholders are skipped, so an empty folder contributes no entries.
                        if (item.Name.EndsWith(_emptyFolderPlaceHolder))
                            continue;
                        AddBlobToZip(zip, GetBlobContainerClient().GetBlobClient(item.Name), item.Name[parent.Length..]);
                    }
                }
            }

            return ms.ToArray();
        }

        public async Task ImportZipStream(Stream zipStream, string targetFolder)
        {
            _logger.LogCall(this, targetFolder.Into(nameof(targetFolder)));
            using var ms = new MemoryStream();
            // The whole upload is buffered in memory and rewound before the archive reads it.
            await zipStream.CopyToAsync(ms);
            ms.Rewind();
            using var zip = new ZipArchive(ms);
            // The placeholder makes the target folder exist even when the zip holds no files.
            CreateFolder(targetFolder);
            UploadZipEntries(zip, targetFolder);
        }

        private void UploadZipEntries(ZipArchive zip, string folderName)
        {
            // Directory entries have an empty Name, so only file entries are uploaded.
            foreach (var entry in zip.Entries.Where(x => x.Name != string.Empty))
            {
                using var entryStream = entry.Open();
                // Each entry is copied into a seekable memory stream because SetItem seeks to the
                // start before uploading.
                var data = new MemoryStream();
                entryStream.CopyTo(data);
                data.Rewind();
                // Backslashes become "/" and a leading "/" is dropped, so folder "imports/" with
                // entry "docs\a.txt" gives "imports/docs/a.txt".
                SetItem($"{folderName.TrimEnd('/')}/{entry.FullName.Replace('\\', '/').TrimStart('/')}", data);
            }
        }

        private static void AddBlobToZip(ZipArchive zip, BlobClient blob, string entryName)
        {
            // The entry stream is disposed after the download, which closes the entry before the
            // next one is created; in create mode only one entry can be open at a time.
            using var entryStream = zip.CreateEntry(entryName).Open();
            blob.DownloadTo(entryStream);
        }

        private string ExpandVariables(string filename)
        {
            // Returns the name unchanged, so expanded and raw paths are the same string; every
            // blob name is still passed through here.
            return filename;
        }

        private BlobClient GetBlobClient(string filename)
        {
            return GetBlobContainerClient().GetBlobClient(ExpandVariables(filename));
        }

        private BlobContainerClient GetBlobContainerClient()
        {
            // A token is requested on every call, since each method builds its own container
            // client.
            var sasToken = _secureTokenService.GetCustomerStorageContainerToken();
            // Builds a connection string from the configured blob endpoint and the SAS token,
            // which supplies the credentials.
            var endpointUri = $"BlobEndpoint={_cloudConfiguration.BlobStorageEndpoint};SharedAccessSignature={sasToken}";

            var blobServiceClient = new BlobServiceClient(endpointUri);
            var customerId = _customerInfoProvider.CustomerId;
            if (String.IsNullOrEmpty(customerId))
            {
                // Every storage method reaches this check, so none of them works without a
                // customer id.
                throw new Exception("Customer Id is not available.");
            }

            // Each customer has its own container, named from the id, so id "c42" uses
            // "c42-blob-container".
            return blobServiceClient.GetBlobContainerClient(customerId + "-blob-container");
        }
    }
}
