/*
 * Turns slash- or backslash-separated paths of the form "server\folder\...\item" into TM1 paths
 * under the Applications root and passes them to a per-server read/write provider. At the top
 * level it lists servers; below that it lists subfolders and documents, reads a document's details
 * or content, and deletes content. The server list is rebuilt from stored connections on every
 * call that resolves a server. The read methods turn any failure into an empty list or null, while
 * the delete methods let exceptions reach the caller. Adding and renaming files or folders are not
 * supported.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.API;
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider.Model;
using ElneNia.TM1.REST.Server.Applications;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.ApplicationFolders
{
    public class ApplicationFolderService : IApplicationFolderService
    {
        /// <summary>
        /// Root segment put in front of every TM1 path by GetTm1IdPath, and removed from TM1 parent
        /// paths when friendly ids are built.
        /// </summary>
        private const string ApplicationFolderRoot = "Applications";
        private readonly ILogger _logger;
        private readonly IDatasourceRepositoryService _storedConnectionService;
        private readonly TM1ServiceProviderRw _tm1ServiceProvider;
        public ApplicationFolderService(IDatasourceRepositoryService storedConnectionService, TM1ServiceProviderRw tm1ServiceProvider, ILogger logger = null)
        {
            // Falls back to NullLogger, so _logger is never null.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
            _storedConnectionService = storedConnectionService;
            _tm1ServiceProvider = tm1ServiceProvider;
        }

        /// <summary>
        /// A path with no server segment (null, empty or whitespace first part) lists one entry per
        /// known server, ordered by ServerName; ChildFolderCount is fixed at 1 without asking the
        /// server.
        /// </summary>
        public async Task<List<AppFolderItemDto>> GetFoldersAtPath(string path)
        {
            var currentFolder = GetAppFolderItemInfoFromPath(path);

            if (string.IsNullOrWhiteSpace(currentFolder.SystemName))
            {
                return GetConnections().Values
                    .OrderBy(x => x.ServerName)
                    .Select(cxn => new AppFolderItemDto
                    {
                        SystemName = cxn.ServerName,
                        Id = cxn.ServerName,
                        FolderOrItemName = cxn.ServerName,                        
                        IsPublic = true,
                        ChildFolderCount = 1
                    }).ToList();
            }

            try
            {
                // For "srv\Budget\Q1" this gives "Applications/Budget/Q1"; for "srv" alone the
                // parent and name are blank, so it gives just "Applications".
                string tm1Path = GetTm1IdPath(currentFolder.ParentPath, currentFolder.FolderOrItemName);
                return (await GetConnection(currentFolder.SystemName).GetApplicationFolderSubfolders(tm1Path))
                            .Select(f => GetAppFolderInfoFromTm1Response(currentFolder.SystemName, f))
                            .ToList();
            }
            catch (Exception)
            {
                //do nothing
            }

            return new();
        }

        /// <summary>
        /// A missing server segment returns an empty list, and so does a null result from the
        /// provider.
        /// </summary>
        public async Task<List<AppFileDto>> GetFilesAtPath(string path)
        {
            var currentFolder = GetAppFolderItemInfoFromPath(path);

            if(string.IsNullOrWhiteSpace(currentFolder.SystemName))
            {
                return new(0);
            }

            try
            {
                string tm1Path = GetTm1IdPath(currentFolder.ParentPath, currentFolder.FolderOrItemName);
                return (await GetConnection(currentFolder.SystemName).GetApplicationFolderDocuments(tm1Path))
                            ?.Select(f => GetAppFileInfoFromTm1Response(currentFolder.SystemName, f))
                            .ToList() ?? new();
            }
            catch (Exception)
            {
                //do nothing
            }

            return new(0);
        }

        /// <summary>
        /// The FileNotFoundException thrown below is caught by this method's own catch, so callers
        /// get null for a missing server, an unknown file or any provider error.
        /// </summary>
        public async Task<AppFileDto> GetFileAtPath(string path)
        {
            try
            {
                AppFolderItemDto currentFolder = GetAppFolderItemInfoFromPath(path);
                string? serverName = currentFolder?.SystemName;

                if (string.IsNullOrWhiteSpace(serverName))
                {
                    throw new FileNotFoundException($"Cannot find the specified file: {path}");
                }

                string tm1Path = GetTm1IdPath(currentFolder.ParentPath, currentFolder.FolderOrItemName);

                ApplicationDocument? app = await GetConnection(serverName).GetApplicationDocumentDetails(tm1Path);

                return GetAppFileInfoFromTm1Response(serverName, app);
            }
            catch (Exception)
            {
                //do nothing
            }

            return null;
        }

        /// <summary>
        /// Only a null server name is rejected here; an empty first segment goes on to
        /// GetConnection, whose KeyNotFoundException is caught, so the method returns null.
        /// </summary>
        public async Task<Stream> GetFileContentsAtPath(string path)
        {
            try
            {
                AppFolderItemDto currentFolder = GetAppFolderItemInfoFromPath(path);
                string? serverName = currentFolder?.SystemName;

                if (serverName == null)
                {
                    throw new FileNotFoundException($"Cannot find the specified file: {path}");
                }

                string tm1Path = GetTm1IdPath(currentFolder.ParentPath, currentFolder.FolderOrItemName);

                return await GetConnection(serverName).GetApplicationDocumentContent(tm1Path);
            }
            catch (Exception)
            {
                //do nothing
            }

            return null;
        }

        /// <summary>
        /// Adding files, renaming files, adding folders and renaming folders all throw
        /// NotSupportedException.
        /// </summary>
        public Task AddFile(string path, string fileName, Stream stream)
        {
            throw new NotSupportedException();
        }

        public Task RenameFile(string path, string currentName, string newName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// There is no try block here, so FileNotFoundException, KeyNotFoundException from
        /// GetConnection and provider errors all reach the caller. DeleteFolder issues the same
        /// provider call.
        /// </summary>
        public async Task DeleteFile(string filePath)
        {
            AppFolderItemDto currentFolder = GetAppFolderItemInfoFromPath(filePath);
            string? serverName = currentFolder?.SystemName;

            if (serverName == null)
            {
                throw new FileNotFoundException($"Cannot find the specified file: {filePath}");
            }

            string tm1Path = GetTm1IdPath(currentFolder.ParentPath, currentFolder.FolderOrItemName);

            await GetConnection(serverName).DeleteApplicationFolderContent(tm1Path);
        }

        public Task AddFolder(string path, string newFolderName)
        {
            throw new NotSupportedException();
        }

        public Task RenameFolder(string path, string currentName, string newName)
        {
            throw new NotSupportedException();
        }

        public async Task DeleteFolder(string path)
        {
            AppFolderItemDto currentFolder = GetAppFolderItemInfoFromPath(path);
            string? serverName = currentFolder?.SystemName;

            if (serverName == null)
            {
                throw new FileNotFoundException($"Cannot find the specified file: {path}");
            }

            string tm1Path = GetTm1IdPath(currentFolder.ParentPath, currentFolder.FolderOrItemName);

            await GetConnection(serverName).DeleteApplicationFolderContent(tm1Path);
        }

        /// <summary>
        /// Splits on either separator. "srv/Budget/Q1/report" gives SystemName "srv", ParentPath
        /// "Budget\Q1" (the middle segments, taken by GetRange(1, Count - 2)) and FolderOrItemName
        /// "report". A single segment leaves the name null, two segments leave ParentPath empty,
        /// and a null path gives null SystemName and name. The original path becomes Id.
        /// </summary>
        private AppFolderItemDto GetAppFolderItemInfoFromPath(string path)
        {
            var itemParts = path?.Replace("/", "\\").Split("\\").ToList();

            string? systemName = itemParts?.Count >= 1 ? itemParts[0] : null;

            string parentPath = itemParts?.Count >= 3 ? 
                                 string.Join("\\", itemParts.GetRange(1, itemParts.Count - 2)) 
                                 ?? "" 
                                 : "";

            string? fileOrFolderName = itemParts?.Count >= 2 ? itemParts[^1] : null;

            return new()
            {
                Id = path,
                SystemName = systemName,
                ParentPath = parentPath,
                FolderOrItemName = fileOrFolderName,
                IsPublic = true
            };
        }

        /// <summary>
        /// When TM1 reports no parent path, Id is the system name alone. Otherwise, for system
        /// "srv", ParentPath "Applications/Budget" and Name "Q1", Id becomes "srv\Budget\Q1".
        /// ParentPath in the result keeps TM1's raw form, and a null folder gives null names and
        /// zero subfolders.
        /// </summary>
        private AppFolderItemDto GetAppFolderInfoFromTm1Response(string systemName, ApplicationFolder folder)
        {
            string friendlyPath;
            if(string.IsNullOrWhiteSpace(folder?.ParentPath))
            {
                friendlyPath = systemName;
            }
            else
            {
                var parentPath = folder.ParentPath?.Replace("/", "\\") ?? "";
                friendlyPath = GetFriendlyIdPath(systemName, parentPath, folder.Name);
            }

            return new()
            {
                SystemName = systemName,
                Id = friendlyPath,
                ParentPath = folder?.ParentPath,
                FolderOrItemName = folder?.Name,
                ChildFolderCount = folder?.SubfolderCount ?? 0,
                IsPublic = true
            };
        }

        /// <summary>
        /// Turns the parent path into its friendly form by removing the root and the separator
        /// after it, so "Applications/Budget" becomes "Budget". Id is the document's own id. A null
        /// document gives null fields, DateTimeOffset.MinValue and size 0.
        /// </summary>
        private AppFileDto GetAppFileInfoFromTm1Response(string systemName, ApplicationDocument document)
        {
            string friendlyPath = document?.ParentPath?.Replace("/", "\\") ?? string.Empty;
            if(friendlyPath.StartsWith(ApplicationFolderRoot))
            {
                friendlyPath = friendlyPath.Substring(ApplicationFolderRoot.Length);
                friendlyPath = friendlyPath.StartsWith("\\") ? friendlyPath.Substring(1) : friendlyPath;
            }

            return new()
                        {
                            SystemName = systemName,
                            Id = document?.Id,
                            ParentPath = friendlyPath,
                            FileName = document?.Name,
                            InternalId = document?.InternalId,
                            InternalName = document?.InternalName,
                            ContentType = document?.ContentType,
                            LastUpdated = document?.LastUpdated ?? DateTimeOffset.MinValue,
                            Size = document?.Size ?? 0,
                            IsPublic = true
                        };

        }

        /// <summary>
        /// Drops blank parts before joining with "/", so unused parent, folder or file parts leave
        /// no empty segments.
        /// </summary>
        private string GetTm1IdPath(string parentPath, string folderName, string fileName = "")
        {
            var parts = new List<string>
            {
                ApplicationFolderRoot,
                parentPath,
                folderName,
                fileName
            };

            return string.Join("/", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Removes the root prefix, then one leading backslash, so callers must already have turned
        /// "/" into "\" for the second step to match. Blank parts are skipped when joining.
        /// </summary>
        private string GetFriendlyIdPath(string systemName, string parentPath, string? folderOrFileName)
        {
            string friendlyParentPath = parentPath.StartsWith(ApplicationFolderRoot) ? parentPath.Substring(ApplicationFolderRoot.Length) : parentPath;
            friendlyParentPath = friendlyParentPath.StartsWith("\\") ? friendlyParentPath.Substring(1) : friendlyParentPath;

            var parts = new List<string>
            {
                systemName,
                friendlyParentPath,
                folderOrFileName ?? ""
            };

            return string.Join("\\", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// Keeps only stored connections whose System has a provider, keyed by System. A later
        /// connection with the same System replaces an earlier one. Every GetConnection call
        /// rebuilds this dictionary.
        /// </summary>
        private Dictionary<string, ITM1ProviderRw> GetConnections()
        {
            Dictionary<string, ITM1ProviderRw> connections = new();
            var storedConnections = _storedConnectionService.GetConnections<TM1StoredConnection>(true).ToList();

            foreach (var connection in storedConnections)
            {
                if (_tm1ServiceProvider.GetTM1Provider(connection.System) != null)
                {
                    connections[connection.System] = _tm1ServiceProvider.GetTM1Provider(connection.System);
                }
            }

            return connections;
        }

        /// <summary>
        /// Unknown names throw KeyNotFoundException. The read methods catch it, and the delete
        /// methods pass it on.
        /// </summary>
        private ITM1ProviderRw GetConnection(string serverName)
        {
            if(GetConnections().TryGetValue(serverName, out ITM1ProviderRw? tm1ProviderRw))
            {
                return tm1ProviderRw;
            }

            throw new KeyNotFoundException($"Cannot find the specified connection: {serverName}");
        }

    }
}
