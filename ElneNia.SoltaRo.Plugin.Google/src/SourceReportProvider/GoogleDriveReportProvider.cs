/*
 * Serves report files and folders from Google Drive through SheetsDriveService. Every listing
 * resolves a folder id first: the caller's folder, or the base folder found by path. Drive items
 * are then mapped to report records whose Path is the folder path relative to the base folder.
 * Downloads copy into a stream from the caller's factory, and the workbook loader opens that
 * stream with Aspose.Cells. Upload and folder creation address Drive by the base folder joined
 * with the relative path, whereas delete and rename address it by id.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Google.Services;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Google.SourceReportProvider;

/// <summary>
/// Reports stored in Google Drive below the settings' base folder. Folder and file ids are the
/// Drive ids; Google sheets load as xlsx workbooks.
/// </summary>
public class GoogleDriveReportProvider : IReportProvider
{
    private readonly GoogleDriveReportProviderSettings _settings;
    private readonly SheetsDriveService _service;

    public GoogleDriveReportProvider(GoogleDriveReportProviderSettings settings)
    {
        _settings = settings;
        // A single Drive service per provider, built from the key JSON, application name and user
        // e-mail in the settings.
        _service = new SheetsDriveService(settings.KeyJson, settings.ApplicationName, settings.UserEmail);
    }

    public ISourceReportProviderSettings Settings => _settings;

    /// <summary>
    /// Every file and folder operation is offered.
    /// </summary>
    public FileManagementCapabilities GetFileManagementCapabilities() => new()
    {
        FileUpload = true, FileDelete = true, FileRename = true, FolderCreate = true, FolderDelete = true, FolderRename = true
    };

    /// <summary>
    /// Storage capabilities are the same as the file-management ones.
    /// </summary>
    public FileManagementCapabilities GetProviderStorageCapabilities() => GetFileManagementCapabilities();

    private async Task<string> FolderId(ReportFolder reportFolder)
    {
        // A null folder, or one without a FolderId, falls back to looking up the base folder by
        // path with creation off; if it is not found, this throws instead of returning null.
        return reportFolder?.FolderId ?? await _service.GetFolderId(_settings.DriveId, _settings.BaseFolder, false)
            ?? throw new Exception("Google Drive: base folder not found: " + _settings.BaseFolder);
    }

    public async Task<List<ReportFolder>> GetFolders(ReportFolder reportFolder = null)
    {
        var folders = await _service.GetFolders(_settings.DriveId, await FolderId(reportFolder));
        // Child paths extend the parent's path, e.g. parent "Reports" and child "Q1" give
        // "Reports/Q1", and top-level folders get just their name. HasSubFolders is set to true
        // for every folder without a lookup, and missing Drive times become default DateTime.
        return folders.Select(x => new ReportFolder
        {
            ProviderInstanceId = _settings.ProviderInstanceID,
            FolderId = x.Id,
            Name = x.Name,
            Path = string.IsNullOrEmpty(reportFolder?.Path) ? x.Name : reportFolder.Path + "/" + x.Name,
            HasSubFolders = true,
            DateCreatedUtc = x.CreatedTime ?? default,
            DateModifiedUtc = x.ModifiedTime ?? default
        }).ToList();
    }

    public async Task<List<ReportFile>> GetFiles(ReportFolder reportFolder = null)
    {
        var files = await _service.GetFiles(_settings.DriveId, await FolderId(reportFolder));
        // Files carry the parent folder's relative path, which is null at the base folder.
        return files.Select(x => ToReportFile(x, reportFolder?.Path)).ToList();
    }

    /// <summary>
    /// A Google spreadsheet counts as Excel whatever its name; other files are typed by extension,
    /// and a missing size becomes 0.
    /// </summary>
    private ReportFile ToReportFile(DriveFile file, string path) => new()
    {
        ProviderType = _settings.ProviderType,
        ProviderInstanceId = _settings.ProviderInstanceID,
        ProviderRootDisplayName = _settings.RootDisplayName,
        FileId = file.Id,
        Path = path,
        Filename = file.Name,
        Name = file.Name,
        Type = file.MimeType == SheetsDriveService.SpreadsheetMimeType ? ReportSourceFileType.Excel : GetFileType(file.Name),
        Size = file.Size ?? 0,
        DateCreatedUtc = file.CreatedTime ?? default,
        DateModifiedUtc = file.ModifiedTime ?? default
    };

    /// <summary>
    /// Case is ignored, e.g. "Budget.XLSX" gives ".xlsx" and so Excel; a null name becomes "" and
    /// so Unknown.
    /// </summary>
    private static ReportSourceFileType GetFileType(string name) => Path.GetExtension(name ?? "").ToLowerInvariant() switch
    {
        ".xlsx" or ".xlsm" or ".xls" => ReportSourceFileType.Excel,
        ".pdf" => ReportSourceFileType.PDF,
        ".docx" or ".doc" => ReportSourceFileType.Word,
        ".pptx" or ".ppt" => ReportSourceFileType.PowerPoint,
        _ => ReportSourceFileType.Unknown
    };

    /// <summary>
    /// The Drive content stream is disposed once copied. The factory's stream is rewound so readers
    /// start at its beginning, and it passes to the caller, who owns it. Path comes from the
    /// descriptor, not from Drive.
    /// </summary>
    private async Task<(ReportFile File, Stream Stream)> Download(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var file = await _service.GetFile(fileDescriptor.FileId);
        using var content = await _service.Download(file);
        var stream = streamFactory.CreateStream();
        await content.CopyToAsync(stream);
        stream.Rewind();
        return (ToReportFile(file, fileDescriptor.Path), stream);
    }

    public async Task<LoadReportResult> LoadReport(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var (file, stream) = await Download(streamFactory, fileDescriptor);
        return new LoadReportResult { ReportFile = file, Stream = stream };
    }

    public async Task<LoadWorkbookResult> LoadWorkbook(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var (file, stream) = await Download(streamFactory, fileDescriptor);
        // Aspose reads the workbook from the rewound stream.
        return new LoadWorkbookResult { ReportFile = file, Workbook = new Aspose.Cells.Workbook(stream) };
    }

    public async Task VerifyReport(SourceFileDescriptor fileDescriptor)
    {
        // Succeeds only if the file lookup by id completes without throwing.
        await _service.GetFile(fileDescriptor.FileId);
    }

    /// <summary>
    /// Drive files have no path on the server's file system.
    /// </summary>
    public string GetOpenFileNetworkPath(SourceFileDescriptor fileDescriptor) => null;

    public async Task TestConnection()
    {
        // Settings are checked first, and then the base folder must exist, or FolderId throws.
        _settings.CheckThrowValid();
        await FolderId(null);
    }

    public async Task UploadFile(ReportFolder reportFolder, string fileName, Stream stream)
    {
        // Empty parts are skipped, e.g. base "Reports" with folder path "Q1" gives "Reports/Q1",
        // and at the root just "Reports".
        var path = string.Join("/", new[] { _settings.BaseFolder, reportFolder?.Path }.Where(x => !string.IsNullOrEmpty(x)));
        await _service.CreateOrUpdateFile(_settings.DriveId, path, fileName, ContentTypeUtil.Instance.GetMimeType(fileName), stream,
            ContentTypeUtil.Instance.GetMimeType(fileName));
    }

    public Task DeleteFile(ReportFile reportFile) => _service.Delete(reportFile.FileId);

    public Task RenameFile(ReportFolder parentFolder, ReportFile reportFile, string currentName, string newName) =>
        _service.Rename(reportFile.FileId, newName);

    public async Task CreateFolder(ReportFolder reportFolder, string newFolderName)
    {
        var path = string.Join("/", new[] { _settings.BaseFolder, reportFolder?.Path, newFolderName }.Where(x => !string.IsNullOrEmpty(x)));
        // Resolves the new folder's full path with the create flag set, whereas FolderId passes
        // false and only looks up.
        await _service.GetFolderId(_settings.DriveId, path, true);
    }

    public Task DeleteFolder(ReportFolder reportFolder) => _service.Delete(reportFolder.FolderId);

    public Task RenameFolder(ReportFolder parentFolder, ReportFolder reportFolder, string currentName, string newName) =>
        _service.Rename(reportFolder.FolderId, newName);
}
