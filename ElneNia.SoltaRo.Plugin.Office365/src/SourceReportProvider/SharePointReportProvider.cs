/*
 * Presents SharePoint document libraries as a report store. The top level is the list of
 * libraries, and each opens into its folders and files. Every id handed to the host packs the
 * library id and the item id into one string, and SplitId unpacks it before each call to
 * GraphDriveClient. Downloads copy the file into a stream from the host's factory, which is
 * returned either raw or as an Aspose.Cells workbook. Uploads, renames, deletes and folder
 * creation go straight to the drive client by id.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;

namespace ElneNia.SoltaRo.Plugin.Office365.SourceReportProvider;

/// <summary>
/// Reports stored in SharePoint: the top folders are the sites' document libraries, below them
/// the libraries' folders. Folder and file ids are "driveId|itemId"; a library's own id is
/// "driveId|driveId", which GraphDriveClient reads as the library root.
/// </summary>
public class SharePointReportProvider : IReportProvider
{
    /// <summary>
    /// Supplies the provider instance id, type and root display name that are stamped on every
    /// folder and file returned.
    /// </summary>
    private readonly SharePointReportProviderSettings _settings;
    /// <summary>
    /// All Graph calls go through this one client, which is created from the shared service factory
    /// when the provider is built.
    /// </summary>
    private readonly GraphDriveClient _driveClient;

    public SharePointReportProvider(SharePointReportProviderSettings settings, IOffice365ServiceFactory office365ServiceFactory, ILogger logger)
    {
        _settings = settings;
        _driveClient = new GraphDriveClient(office365ServiceFactory, logger);
    }

    public ISourceReportProviderSettings Settings => _settings;

    /// <summary>
    /// Every file and folder operation is offered, and a new object is built on each call.
    /// </summary>
    public FileManagementCapabilities GetFileManagementCapabilities() => new()
    {
        FileUpload = true, FileDelete = true, FileRename = true, FolderCreate = true, FolderDelete = true, FolderRename = true
    };

    /// <summary>
    /// Storage capabilities are the same as the file-management ones.
    /// </summary>
    public FileManagementCapabilities GetProviderStorageCapabilities() => GetFileManagementCapabilities();

    /// <summary>
    /// Example: "d1|i9" gives ("d1", "i9"). An id with no '|' gives ItemId null, and any parts
    /// after the second are ignored.
    /// </summary>
    private static (string DriveId, string ItemId) SplitId(string id)
    {
        var parts = id.Split('|');
        return (parts[0], parts.Length > 1 ? parts[1] : null);
    }

    /// <summary>
    /// With no folder, the sites' libraries are listed as top folders. With a folder, its id is
    /// split and its child folders are listed under the same library id.
    /// </summary>
    public async Task<List<ReportFolder>> GetFolders(ReportFolder reportFolder = null)
    {
        if (reportFolder == null)
        {
            // A library is always shown as having subfolders, because its children are not counted
            // here.
            var drives = await _driveClient.GetDriveCollections();
            return drives.Select(x => new ReportFolder
            {
                ProviderInstanceId = _settings.ProviderInstanceID,
                FolderId = x.Id + "|" + x.Id,
                Name = x.Name,
                Path = x.Name,
                HasSubFolders = true
            }).ToList();
        }

        // For a library's own id, "d1|d1", the item id equals the drive id, and GraphDriveClient
        // reads that as the library root.
        var (driveId, itemId) = SplitId(reportFolder.FolderId);
        var folders = await _driveClient.GetFolders(driveId, itemId);
        // Child paths build on the parent's path; for example, a child "Q1" of library "Docs" gets
        // "Docs/Q1". Graph's ChildCount counts files as well as folders, so a folder that holds
        // only files is also marked as having subfolders.
        return folders.Select(x => new ReportFolder
        {
            ProviderInstanceId = _settings.ProviderInstanceID,
            FolderId = driveId + "|" + x.Id,
            Name = x.Name,
            Path = reportFolder.Path + "/" + x.Name,
            HasSubFolders = (x.Folder?.ChildCount ?? 0) > 0,
            DateCreatedUtc = x.CreatedDateTime?.UtcDateTime ?? default,
            DateModifiedUtc = x.LastModifiedDateTime?.UtcDateTime ?? default
        }).ToList();
    }

    /// <summary>
    /// The top level holds only libraries, so no folder means there are no files to list.
    /// </summary>
    public async Task<List<ReportFile>> GetFiles(ReportFolder reportFolder = null)
    {
        if (reportFolder == null)
        {
            return new List<ReportFile>();
        }

        var (driveId, itemId) = SplitId(reportFolder.FolderId);
        // GetFiles lists the library root when no folder id is given.
        var files = await _driveClient.GetFiles(driveId, itemId == driveId ? null : itemId);
        // Each file's path is the folder's path, and its id keeps the library id so later
        // downloads and deletes can split it again.
        return files.Select(x => ToReportFile(driveId, x, reportFolder.Path)).ToList();
    }

    /// <summary>
    /// A missing size becomes 0 and missing dates become DateTime default, so the host never sees
    /// null for these.
    /// </summary>
    private ReportFile ToReportFile(string driveId, DriveItem item, string path) => new()
    {
        ProviderType = _settings.ProviderType,
        ProviderInstanceId = _settings.ProviderInstanceID,
        ProviderRootDisplayName = _settings.RootDisplayName,
        FileId = driveId + "|" + item.Id,
        Path = path,
        Filename = item.Name,
        Name = item.Name,
        Type = GetFileType(item.Name),
        Size = item.Size ?? 0,
        DateCreatedUtc = item.CreatedDateTime?.UtcDateTime ?? default,
        DateModifiedUtc = item.LastModifiedDateTime?.UtcDateTime ?? default
    };

    /// <summary>
    /// Goes by extension only, ignoring case. For example, "Q1.XLSX" gives ".xlsx" and so Excel,
    /// "a.csv" gives Unknown, and a null name gives "" and so Unknown.
    /// </summary>
    internal static ReportSourceFileType GetFileType(string name)
    {
        var extension = Path.GetExtension(name ?? "").ToLowerInvariant();
        return extension switch
        {
            ".xlsx" or ".xlsm" or ".xls" => ReportSourceFileType.Excel,
            ".pdf" => ReportSourceFileType.PDF,
            ".docx" or ".doc" => ReportSourceFileType.Word,
            ".pptx" or ".ppt" => ReportSourceFileType.PowerPoint,
            _ => ReportSourceFileType.Unknown
        };
    }

    /// <summary>
    /// Fetches the item's metadata first and then its content. The Graph stream is disposed once it
    /// is copied, and the copy, owned by the caller, is rewound to its start so readers begin at
    /// byte 0.
    /// </summary>
    private async Task<(ReportFile File, Stream Stream)> Download(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var (driveId, itemId) = SplitId(fileDescriptor.FileId);
        var item = await _driveClient.GetDriveItem(driveId, itemId);
        using var content = await _driveClient.GetFile(driveId, itemId);
        var stream = streamFactory.CreateStream();
        await content.CopyToAsync(stream);
        stream.Rewind();
        return (ToReportFile(driveId, item, fileDescriptor.Path), stream);
    }

    public async Task<LoadReportResult> LoadReport(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var (file, stream) = await Download(streamFactory, fileDescriptor);
        return new LoadReportResult { ReportFile = file, Stream = stream };
    }

    /// <summary>
    /// The workbook is built from the downloaded stream, and the stream itself is not put in the
    /// result.
    /// </summary>
    public async Task<LoadWorkbookResult> LoadWorkbook(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var (file, stream) = await Download(streamFactory, fileDescriptor);
        return new LoadWorkbookResult { ReportFile = file, Workbook = new Aspose.Cells.Workbook(stream) };
    }

    /// <summary>
    /// Throws only when GetDriveItem returns null; any error raised by the drive client itself
    /// passes through as is.
    /// </summary>
    public async Task VerifyReport(SourceFileDescriptor fileDescriptor)
    {
        var (driveId, itemId) = SplitId(fileDescriptor.FileId);
        if (await _driveClient.GetDriveItem(driveId, itemId) == null)
        {
            throw new Exception("Report not found: " + fileDescriptor);
        }
    }

    /// <summary>
    /// SharePoint files have no path on the server's file system.
    /// </summary>
    public string GetOpenFileNetworkPath(SourceFileDescriptor fileDescriptor) => null;

    /// <summary>
    /// The connection counts as working when listing the libraries does not throw; the result is
    /// discarded.
    /// </summary>
    public async Task TestConnection()
    {
        await _driveClient.GetDriveCollections();
    }

    public async Task UploadFile(ReportFolder reportFolder, string fileName, Stream stream)
    {
        var (driveId, itemId) = SplitId(reportFolder.FolderId);
        // Graph names a library's root folder "root" among its items.
        await _driveClient.CreateFile(driveId, itemId == driveId ? "root" : itemId, fileName, stream);
    }

    /// <summary>
    /// Deletes by item id alone, so the folder the file sits in plays no part.
    /// </summary>
    public async Task DeleteFile(ReportFile reportFile)
    {
        var (driveId, itemId) = SplitId(reportFile.FileId);
        await _driveClient.DeleteItem(driveId, itemId);
    }

    /// <summary>
    /// Renames by id, so the item stays in its folder and only the new name is sent.
    /// </summary>
    public async Task RenameFile(ReportFolder parentFolder, ReportFile reportFile, string currentName, string newName)
    {
        var (driveId, itemId) = SplitId(reportFile.FileId);
        await _driveClient.RenameItem(driveId, itemId, newName);
    }

    /// <summary>
    /// For a library's own id, null is passed so the folder is created at the library root,
    /// matching how GetFiles treats the root; UploadFile names the same root "root" instead.
    /// </summary>
    public async Task CreateFolder(ReportFolder reportFolder, string newFolderName)
    {
        var (driveId, itemId) = SplitId(reportFolder.FolderId);
        await _driveClient.CreateFolder(driveId, itemId == driveId ? null : itemId, newFolderName);
    }

    public async Task DeleteFolder(ReportFolder reportFolder)
    {
        var (driveId, itemId) = SplitId(reportFolder.FolderId);
        await _driveClient.DeleteItem(driveId, itemId);
    }

    /// <summary>
    /// Renames by id alone, as RenameFile does.
    /// </summary>
    public async Task RenameFolder(ReportFolder parentFolder, ReportFolder reportFolder, string currentName, string newName)
    {
        var (driveId, itemId) = SplitId(reportFolder.FolderId);
        await _driveClient.RenameItem(driveId, itemId, newName);
    }
}
