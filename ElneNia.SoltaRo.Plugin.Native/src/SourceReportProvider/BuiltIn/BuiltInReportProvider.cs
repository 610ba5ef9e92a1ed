/*
 * Maps the report provider interface onto repository storage keys: every file and folder ID is a
 * slash-separated path relative to RootFolder, and GetPath turns it into a full key before any
 * storage call. Listing methods build child IDs with Combine from the parent folder's ID, and the
 * load, delete and rename methods feed those IDs back through GetPath, so the two helpers must
 * stay consistent. File uploads, deletions and renames are written to the audit service once the
 * storage call returns; folder operations are not audited.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.BuiltIn;

/// <summary>
/// Keeps report files in the workspace's repository storage, under
/// Segments/{workspace}/SourceReportProviders/{instanceId}/Files.
/// </summary>
public class BuiltInReportProvider : IReportProvider
{
    /// <summary>
    /// Also stamped on each ReportFile and returned as the settings' ProviderType.
    /// </summary>
    public static string kProviderType => "BuiltIn";

    private readonly BuiltInReportProviderSettings _settings;
    private readonly IWorkspaceLocator _workspaceLocator;
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IAuditService _auditService;

    public BuiltInReportProvider(BuiltInReportProviderSettings settings, IWorkspaceLocator workspaceLocator,
        IRepositoryStorageService repositoryStorageService, IAuditService auditService)
    {
        _settings = settings;
        _workspaceLocator = workspaceLocator;
        _repositoryStorageService = repositoryStorageService;
        _auditService = auditService;
    }

    public ISourceReportProviderSettings Settings => _settings;

    /// <summary>
    /// Recomputed on every use, so it follows the current workspace ID; e.g. workspace w1 and
    /// instance i9 give Segments/w1/SourceReportProviders/i9/Files.
    /// </summary>
    private string RootFolder =>
        $"Segments/{_workspaceLocator.GetWorkspaceId()}/SourceReportProviders/{_settings.ProviderInstanceID}/Files";

    /// <summary>
    /// Turns backslashes into slashes and drops outer slashes before appending, e.g. \Q1\a.xlsx
    /// becomes RootFolder + "/Q1/a.xlsx"; a null or empty ID yields RootFolder itself.
    /// </summary>
    private string GetPath(string relativePath) =>
        string.IsNullOrEmpty(relativePath) ? RootFolder : RootFolder + "/" + relativePath.Replace('\\', '/').Trim('/');

    /// <summary>
    /// A null or empty folder means the root, so the bare name is the ID; otherwise one slash joins
    /// them, e.g. Q1/ and a.xlsx give Q1/a.xlsx.
    /// </summary>
    private static string Combine(string folder, string name) =>
        string.IsNullOrEmpty(folder) ? name : folder.TrimEnd('/') + "/" + name;

    public FileManagementCapabilities GetFileManagementCapabilities() => new()
    {
        FileUpload = true, FileDelete = true, FileRename = true,
        FolderCreate = true, FolderDelete = true, FolderRename = true
    };

    /// <summary>
    /// Storage and file management run through the same storage service here, so both report the
    /// full set.
    /// </summary>
    public FileManagementCapabilities GetProviderStorageCapabilities() => GetFileManagementCapabilities();

    public Task<LoadReportResult> LoadReport(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var path = GetPath(fileDescriptor.FileId);
        // Checks existence first so a missing file gives FileNotFoundException with the
        // user-facing file name.
        if (!_repositoryStorageService.ItemExists(path))
        {
            throw new FileNotFoundException($"Report file '{fileDescriptor.Filename}' was not found.");
        }

        var stream = _repositoryStorageService.GetItemAsStream(path, streamFactory);
        // Rewinds the returned stream so callers read from its start.
        stream.Rewind();
        return Task.FromResult(new LoadReportResult
        {
            ReportFile = CreateReportFile(fileDescriptor.FileId, _repositoryStorageService.GetItemMetadata(path)),
            Stream = stream
        });
    }

    public async Task<LoadWorkbookResult> LoadWorkbook(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var report = await LoadReport(streamFactory, fileDescriptor);
        // Loads the report stream and parses it as a workbook through AsposeUtils.
        return new LoadWorkbookResult { ReportFile = report.ReportFile, Workbook = AsposeUtils.LoadWorkbook(report.Stream) };
    }

    public Task VerifyReport(SourceFileDescriptor fileDescriptor)
    {
        if (!_repositoryStorageService.ItemExists(GetPath(fileDescriptor.FileId)))
        {
            throw new FileNotFoundException($"Report file '{fileDescriptor.Filename}' was not found.");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Repository files have no path a user can open.
    /// </summary>
    public string GetOpenFileNetworkPath(SourceFileDescriptor fileDescriptor) => null;

    public Task TestConnection()
    {
        _settings.CheckThrowValid();
        // Listing the root folder serves as the reachability check; any storage failure propagates
        // to the caller.
        _repositoryStorageService.GetItemNames(RootFolder);
        return Task.CompletedTask;
    }

    public Task<List<ReportFolder>> GetFolders(ReportFolder reportFolder = null)
    {
        // A null folder lists the root; each child's ID and Path are both its parent ID plus its
        // name, so they can be passed straight back into GetPath.
        var folders = _repositoryStorageService.GetFoldersWithMetadata(GetPath(reportFolder?.FolderId))
            .OrderBy(x => x.Name)
            .Select(x => new ReportFolder
            {
                ProviderInstanceId = _settings.ProviderInstanceID,
                FolderId = Combine(reportFolder?.FolderId, x.Name),
                Path = Combine(reportFolder?.FolderId, x.Name),
                Name = x.Name,
                HasSubFolders = x.HasSubFolders,
                DateCreatedUtc = x.DateCreatedUtc,
                DateModifiedUtc = x.DateModifiedUtc
            }).ToList();
        return Task.FromResult(folders);
    }

    public Task<List<ReportFile>> GetFiles(ReportFolder reportFolder = null)
    {
        var files = _repositoryStorageService.GetItems(GetPath(reportFolder?.FolderId))
            .Where(x => !x.IsFolder)
            .OrderBy(x => x.Name)
            .Select(x => CreateReportFile(Combine(reportFolder?.FolderId, x.Name), x))
            .ToList();
        return Task.FromResult(files);
    }

    public Task UploadFile(ReportFolder reportFolder, string fileName, Stream stream)
    {
        var path = GetPath(Combine(reportFolder?.FolderId, fileName));
        // The audit entry records the full storage key along with the plain file name.
        _repositoryStorageService.SetItem(path, stream);
        _auditService.LogAddition(path, fileName);
        return Task.CompletedTask;
    }

    public Task DeleteFile(ReportFile reportFile)
    {
        var path = GetPath(reportFile.FileId);
        _repositoryStorageService.DeleteItem(path);
        _auditService.LogDeletion(path, reportFile.Filename);
        return Task.CompletedTask;
    }

    public Task RenameFile(ReportFolder parentFolder, ReportFile reportFile, string currentName, string newName)
    {
        var path = GetPath(Combine(parentFolder?.FolderId, currentName));
        // RenameItem reports failure by returning false, which is turned into an exception so the
        // audit entry is written only on success.
        if (!_repositoryStorageService.RenameItem(path, newName))
        {
            throw new Exception($"Unable to rename '{currentName}' to '{newName}'.");
        }
        _auditService.LogChange(path, currentName, newName);
        return Task.CompletedTask;
    }

    public Task CreateFolder(ReportFolder reportFolder, string newFolderName)
    {
        _repositoryStorageService.CreateFolder(GetPath(Combine(reportFolder?.FolderId, newFolderName)));
        return Task.CompletedTask;
    }

    public Task DeleteFolder(ReportFolder reportFolder)
    {
        // Unlike the other folder methods, this one needs a non-null folder argument.
        _repositoryStorageService.DeleteFolder(GetPath(reportFolder.FolderId));
        return Task.CompletedTask;
    }

    public Task RenameFolder(ReportFolder parentFolder, ReportFolder reportFolder, string currentName, string newName)
    {
        _repositoryStorageService.RenameFolder(GetPath(Combine(parentFolder?.FolderId, currentName)), newName);
        return Task.CompletedTask;
    }

    private ReportFile CreateReportFile(string fileId, StorageItem item)
    {
        // Splits the ID at its last slash: Q1/sub/a.xlsx gives name a.xlsx and folder Q1/sub (13
        // minus 6 minus 1 = 6 characters); an ID with no slash gives an empty folder.
        var name = fileId.Split('/').Last();
        var folder = fileId.Length > name.Length ? fileId.Substring(0, fileId.Length - name.Length - 1) : string.Empty;
        return new ReportFile
        {
            ProviderType = kProviderType,
            ProviderInstanceId = _settings.ProviderInstanceID,
            ProviderRootDisplayName = _settings.RootDisplayName,
            FileId = fileId,
            Path = folder,
            Filename = name,
            Name = name,
            Type = NetworkReportProvider.GetFileType(name),
            Size = item?.Size ?? 0,
            DateCreatedUtc = item?.DateCreatedUtc ?? default,
            DateModifiedUtc = item?.DateModifiedUtc ?? default
        };
    }
}
