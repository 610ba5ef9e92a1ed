/*
 * Exposes a file system folder as a report provider: IDs are paths relative to RootPath, turned
 * into full paths by GetFullPath before any file or folder call and back into relative IDs by
 * GetRelativePath when listing. RootPath comes from the settings' NetworkRootPath, with %RepoPath%
 * expanded only when Constants.RepoPathForQAUseOnly is set. Every operation works synchronously on
 * the file system and wraps its result in a completed task, except UploadFile, which copies
 * asynchronously; none of them write audit entries.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Native.SourceReportProvider.Network;

/// <summary>
/// Lists and loads the report files of a folder on the server's file system.
/// </summary>
public class NetworkReportProvider : IReportProvider
{
    public static string kProviderType => "Network";

    private readonly NetworkReportProviderSettings _settings;

    public NetworkReportProvider(NetworkReportProviderSettings settings)
    {
        _settings = settings;
    }

    public ISourceReportProviderSettings Settings => _settings;

    /// <summary>
    /// Settings for a provider on the SourceFiles folder of the repository, where a restored
    /// backup's workbooks are kept.
    /// </summary>
    public static NetworkReportProviderSettings CreateDefault()
    {
        // The %RepoPath% token is stored literally and replaced later by RootPath, giving the
        // repository path followed by SourceFiles.
        return new NetworkReportProviderSettings
        {
            Enabled = true,
            RootDisplayName = "Network",
            NetworkRootPath = Path.Combine("%RepoPath%", "SourceFiles")
        };
    }

    public FileManagementCapabilities GetFileManagementCapabilities() => new()
    {
        FileUpload = true, FileDelete = true, FileRename = true,
        FolderCreate = true, FolderDelete = true, FolderRename = true
    };

    public FileManagementCapabilities GetProviderStorageCapabilities() => GetFileManagementCapabilities();

    /// <summary>
    /// Stores the file under the root folder when a stream is given, and returns its descriptor;
    /// without a stream the descriptor points at the file where it already is.
    /// </summary>
    public SourceFileDescriptor ImportFile(string filename, Stream stream)
    {
        // The filename is taken relative to the root; an absolute filename makes Path.Combine
        // ignore the root, so the descriptor then points at that file directly.
        var fullPath = GetFullPath(filename);
        if (stream != null)
        {
            // Creates any missing subfolders and overwrites an existing file of the same name.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            using var fs = File.Create(fullPath);
            stream.CopyTo(fs);
        }

        // CreateReportFile supplies the descriptor's ID as the path relative to the root.
        return new SourceFileDescriptor(CreateReportFile(fullPath));
    }

    public Task<LoadReportResult> LoadReport(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var fullPath = GetFullPath(fileDescriptor.FileId);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Report file '{fileDescriptor.Filename}' was not found.", fullPath);
        }

        // Loads the file into a stream from the factory and rewinds it so readers start at the
        // first byte.
        var stream = streamFactory.CreateStream();
        stream.LoadFromFile(fullPath);
        stream.Rewind();
        return Task.FromResult(new LoadReportResult { ReportFile = CreateReportFile(fullPath), Stream = stream });
    }

    public async Task<LoadWorkbookResult> LoadWorkbook(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
    {
        var report = await LoadReport(streamFactory, fileDescriptor);
        return new LoadWorkbookResult { ReportFile = report.ReportFile, Workbook = AsposeUtils.LoadWorkbook(report.Stream) };
    }

    public Task VerifyReport(SourceFileDescriptor fileDescriptor)
    {
        if (!File.Exists(GetFullPath(fileDescriptor.FileId)))
        {
            throw new FileNotFoundException($"Report file '{fileDescriptor.Filename}' was not found.");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike repository files, these have a real location: the file's full path.
    /// </summary>
    public string GetOpenFileNetworkPath(SourceFileDescriptor fileDescriptor) => GetFullPath(fileDescriptor.FileId);

    public Task TestConnection()
    {
        _settings.CheckThrowValid();
        // Only checks that the expanded root folder exists; read and write rights are not tested.
        if (!Directory.Exists(RootPath))
        {
            throw new DirectoryNotFoundException($"The folder '{RootPath}' can't be reached.");
        }
        return Task.CompletedTask;
    }

    public Task<List<ReportFolder>> GetFolders(ReportFolder reportFolder = null)
    {
        var folder = GetFullPath(reportFolder?.FolderId);
        // HasSubFolders costs one extra directory read per child; IDs are made relative to the
        // root so they round-trip through GetFullPath.
        var folders = new DirectoryInfo(folder).GetDirectories()
            .OrderBy(x => x.Name)
            .Select(x => new ReportFolder
            {
                ProviderInstanceId = _settings.ProviderInstanceID,
                FolderId = GetRelativePath(x.FullName),
                Path = GetRelativePath(x.FullName),
                Name = x.Name,
                HasSubFolders = x.EnumerateDirectories().Any(),
                DateCreatedUtc = x.CreationTimeUtc,
                DateModifiedUtc = x.LastWriteTimeUtc
            }).ToList();
        return Task.FromResult(folders);
    }

    public Task<List<ReportFile>> GetFiles(ReportFolder reportFolder = null)
    {
        var folder = GetFullPath(reportFolder?.FolderId);
        var files = Directory.GetFiles(folder)
            .Where(x => !Path.GetFileName(x).StartsWith("~$"))
            .OrderBy(x => x)
            .Select(CreateReportFile).ToList();
        return Task.FromResult(files);
    }

    public async Task UploadFile(ReportFolder reportFolder, string fileName, Stream stream)
    {
        var path = Path.Combine(GetFullPath(reportFolder?.FolderId), fileName);
        // File.Create overwrites a file of the same name.
        await using var fs = File.Create(path);
        await stream.CopyToAsync(fs);
    }

    public Task DeleteFile(ReportFile reportFile)
    {
        File.Delete(GetFullPath(reportFile.FileId));
        return Task.CompletedTask;
    }

    public Task RenameFile(ReportFolder parentFolder, ReportFile reportFile, string currentName, string newName)
    {
        var folder = GetFullPath(parentFolder?.FolderId);
        // Both names are resolved in the parent folder; File.Move throws if the target name
        // already exists.
        File.Move(Path.Combine(folder, currentName), Path.Combine(folder, newName));
        return Task.CompletedTask;
    }

    public Task CreateFolder(ReportFolder reportFolder, string newFolderName)
    {
        Directory.CreateDirectory(Path.Combine(GetFullPath(reportFolder?.FolderId), newFolderName));
        return Task.CompletedTask;
    }

    public Task DeleteFolder(ReportFolder reportFolder)
    {
        // Deletes recursively, with all files and subfolders; the folder argument must not be
        // null.
        Directory.Delete(GetFullPath(reportFolder.FolderId), true);
        return Task.CompletedTask;
    }

    public Task RenameFolder(ReportFolder parentFolder, ReportFolder reportFolder, string currentName, string newName)
    {
        var folder = GetFullPath(parentFolder?.FolderId);
        // Both names are resolved in the parent folder; Directory.Move throws if the target
        // already exists.
        Directory.Move(Path.Combine(folder, currentName), Path.Combine(folder, newName));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The file type shown for a report, read off its extension.
    /// </summary>
    public static ReportSourceFileType GetFileType(string fileName)
    {
        // Compared in lower case, so .XLSX matches .xlsx; a name without an extension yields an
        // empty string and maps to Unknown.
        switch (Path.GetExtension(fileName)?.ToLowerInvariant())
        {
            case ".xlsx": case ".xlsm": case ".xls": case ".xltx": case ".xltm": case ".xlsb":
                return ReportSourceFileType.Excel;
            case ".pdf":
                return ReportSourceFileType.PDF;
            case ".docx": case ".doc":
                return ReportSourceFileType.Word;
            case ".pptx": case ".ppt":
                return ReportSourceFileType.PowerPoint;
            default:
                return ReportSourceFileType.Unknown;
        }
    }

    /// <summary>
    /// The root folder; its %RepoPath% token stands for the repository path once that is known.
    /// </summary>
    private string RootPath => string.IsNullOrEmpty(Constants.RepoPathForQAUseOnly)
        ? _settings.NetworkRootPath ?? string.Empty
        : (_settings.NetworkRootPath ?? string.Empty).Replace("%RepoPath%", Constants.RepoPathForQAUseOnly);

    private string GetFullPath(string relativePath) =>
        string.IsNullOrEmpty(relativePath) ? RootPath : Path.Combine(RootPath, relativePath);

    /// <summary>
    /// With an empty root the full path itself is the ID; otherwise root D:\Reports and file
    /// D:\Reports\Q1\a.xlsx give Q1\a.xlsx.
    /// </summary>
    private string GetRelativePath(string fullPath) =>
        string.IsNullOrEmpty(RootPath) ? fullPath : Path.GetRelativePath(RootPath, fullPath);

    private ReportFile CreateReportFile(string fullPath)
    {
        // FileInfo also works for paths that don't exist yet; the Exists checks give such a file
        // size 0 and default dates instead of the exception Length would throw.
        var info = new FileInfo(fullPath);
        var relativePath = GetRelativePath(fullPath);
        return new ReportFile
        {
            ProviderType = kProviderType,
            ProviderInstanceId = _settings.ProviderInstanceID,
            ProviderRootDisplayName = _settings.RootDisplayName,
            FileId = relativePath,
            Path = Path.GetDirectoryName(relativePath),
            Filename = info.Name,
            Name = info.Name,
            Type = GetFileType(info.Name),
            Size = info.Exists ? info.Length : 0,
            DateCreatedUtc = info.Exists ? info.CreationTimeUtc : default,
            DateModifiedUtc = info.Exists ? info.LastWriteTimeUtc : default
        };
    }
}
