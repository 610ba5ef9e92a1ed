/*
 * Presents the application folders of the planning servers as a report provider. Every operation
 * is forwarded to an ApplicationFolderService built in the constructor, with folder and file ids
 * passed as path strings. Listings are mapped to ReportFolder and ReportFile, and loading copies a
 * file's contents into a stream from the caller's StreamFactory. ToReportFile rebuilds a file's id
 * from its server name, parent path and file name, so the id handed out by GetFiles is the one
 * that LoadReport, VerifyReport and DeleteFile later get back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.ReportProvider.Model;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Services.ApplicationFolders;
using ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider.Model;
using ElneNia.Utils.Service;

namespace ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider
{
    /// <summary>
    /// Report provider over the application folders of the Planning Analytics servers: the root
    /// lists one folder per server, below it the server's application folders and documents.
    /// Folder and file ids are the paths that ApplicationFolderService reads ("server\a\b").
    /// </summary>
    public class AppFolderReportProvider : IReportProvider
    {
        private readonly AppFolderReportProviderSettings _settings;
        private readonly IApplicationFolderService _applicationFolderService;

        public AppFolderReportProvider(AppFolderReportProviderSettings settings, IDatasourceRepositoryService datasourceRepositoryService, TM1ServiceProviderRw tm1ServiceProvider)
        {
            _settings = settings;
            // The service is created here rather than injected, and shares the given repository
            // and service provider.
            _applicationFolderService = new ApplicationFolderService(datasourceRepositoryService, tm1ServiceProvider);
        }

        public ISourceReportProviderSettings Settings => _settings;

        // ApplicationFolderService deletes files and folders; it adds and renames nothing.
        public FileManagementCapabilities GetFileManagementCapabilities() => new FileManagementCapabilities { FileDelete = true, FolderDelete = true };

        /// <summary>
        /// Storage capabilities are reported the same as the file management capabilities.
        /// </summary>
        public FileManagementCapabilities GetProviderStorageCapabilities() => GetFileManagementCapabilities();

        public async Task<LoadReportResult> LoadReport(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
        {
            // The file's metadata is fetched first, so a missing file reports 'Cannot find', and
            // one that exists but yields no content reports 'Cannot read'.
            var file = await _applicationFolderService.GetFileAtPath(fileDescriptor.FileId)
                       ?? throw new FileNotFoundException($"Cannot find the specified file: {fileDescriptor.FileId}");
            var content = await _applicationFolderService.GetFileContentsAtPath(fileDescriptor.FileId)
                          ?? throw new FileNotFoundException($"Cannot read the specified file: {fileDescriptor.FileId}");

            var stream = streamFactory.CreateStream();
            await content.CopyToAsync(stream);
            // The stream is rewound after copying so that readers, such as the Workbook
            // constructor in LoadWorkbook, start at its beginning.
            stream.Position = 0;
            return new LoadReportResult { ReportFile = ToReportFile(file), Stream = stream };
        }

        public async Task<LoadWorkbookResult> LoadWorkbook(StreamFactory streamFactory, SourceFileDescriptor fileDescriptor)
        {
            var report = await LoadReport(streamFactory, fileDescriptor);
            // Goes through LoadReport, so the same not-found errors apply before any parsing.
            return new LoadWorkbookResult { ReportFile = report.ReportFile, Workbook = new Workbook(report.Stream) };
        }

        public async Task VerifyReport(SourceFileDescriptor fileDescriptor)
        {
            if (await _applicationFolderService.GetFileAtPath(fileDescriptor.FileId) == null)
                throw new FileNotFoundException($"Cannot find the specified file: {fileDescriptor.FileId}");
        }

        /// <summary>
        /// These files have no network path, so callers always get null.
        /// </summary>
        public string GetOpenFileNetworkPath(SourceFileDescriptor fileDescriptor) => null;

        public async Task TestConnection()
        {
            // Listing the root, with a null path, serves as the connection test; any failure
            // propagates as the test's error.
            await _applicationFolderService.GetFoldersAtPath(null);
        }

        public async Task<List<ReportFolder>> GetFolders(ReportFolder reportFolder = null)
        {
            // A null folder lists the root, one folder per server. The folder id also serves as
            // its display path.
            return (await _applicationFolderService.GetFoldersAtPath(reportFolder?.FolderId))
                .Select(f => new ReportFolder
                {
                    ProviderInstanceId = _settings.ProviderInstanceID,
                    FolderId = f.Id,
                    Path = f.Id,
                    Name = f.FolderOrItemName,
                    HasSubFolders = f.ChildFolderCount > 0
                }).ToList();
        }

        public async Task<List<ReportFile>> GetFiles(ReportFolder reportFolder = null)
        {
            return (await _applicationFolderService.GetFilesAtPath(reportFolder?.FolderId))
                .Select(ToReportFile).ToList();
        }

        public Task UploadFile(ReportFolder reportFolder, string fileName, Stream stream) =>
            _applicationFolderService.AddFile(reportFolder?.FolderId, fileName, stream);

        public Task DeleteFile(ReportFile reportFile) => _applicationFolderService.DeleteFile(reportFile.FileId);

        /// <summary>
        /// Renaming passes the parent folder's id with the old and new names; the file's own id is
        /// not used.
        /// </summary>
        public Task RenameFile(ReportFolder parentFolder, ReportFile reportFile, string currentName, string newName) =>
            _applicationFolderService.RenameFile(parentFolder?.FolderId, currentName, newName);

        public Task CreateFolder(ReportFolder reportFolder, string newFolderName) =>
            _applicationFolderService.AddFolder(reportFolder?.FolderId, newFolderName);

        /// <summary>
        /// Deleting needs a non-null folder, unlike the calls above, which accept a null parent for
        /// the root.
        /// </summary>
        public Task DeleteFolder(ReportFolder reportFolder) => _applicationFolderService.DeleteFolder(reportFolder.FolderId);

        public Task RenameFolder(ReportFolder parentFolder, ReportFolder reportFolder, string currentName, string newName) =>
            _applicationFolderService.RenameFolder(parentFolder?.FolderId, currentName, newName);

        private ReportFile ToReportFile(AppFileDto file)
        {
            // Blank parts are skipped before joining. Server 'srv', parent 'a\b' and name 'r.xlsx'
            // give FileId 'srv\a\b\r.xlsx' and Path 'srv\a\b'; with no parent the id is
            // 'srv\r.xlsx'.
            var folderPath = string.Join("\\", new[] { file.SystemName, file.ParentPath }.Where(x => !string.IsNullOrWhiteSpace(x)));
            return new ReportFile
            {
                ProviderType = _settings.ProviderType,
                ProviderInstanceId = _settings.ProviderInstanceID,
                ProviderRootDisplayName = _settings.RootDisplayName,
                FileId = folderPath + "\\" + file.FileName,
                Path = folderPath,
                Filename = file.FileName,
                Name = file.FileName,
                Size = file.Size,
                DateModifiedUtc = file.LastUpdated.UtcDateTime,
                Type = GetFileType(file.FileName)
            };
        }

        private static ReportSourceFileType GetFileType(string fileName)
        {
            // Matching uses only the extension and ignores case, so 'Plan.XLSM' is Excel. A null
            // name, or one with an extension not listed, is Unknown.
            switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".xlsx": case ".xlsm": case ".xls": return ReportSourceFileType.Excel;
                case ".pdf": return ReportSourceFileType.PDF;
                case ".docx": case ".doc": return ReportSourceFileType.Word;
                case ".pptx": case ".ppt": return ReportSourceFileType.PowerPoint;
                default: return ReportSourceFileType.Unknown;
            }
        }
    }
}
