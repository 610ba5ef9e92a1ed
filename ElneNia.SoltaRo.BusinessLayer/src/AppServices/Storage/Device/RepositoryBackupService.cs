/*
 * Creates, lists and reads zip backups kept in a "Backups" folder under the repository root. Each
 * method trims trailing separators from the root and returns null when it is empty. Backup file
 * names returned by BackupRepository are what GetBackupFileAsZip accepts.
 */
using System.IO.Compression;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

using Microsoft.Extensions.Logging;

public class RepositoryBackupService : IRepositoryBackupService
{
    private readonly IRepoPathService _repoPathService;
    private readonly ILogger<IRepositoryBackupService> _logger;

    public RepositoryBackupService(IRepoPathService repoPathService,
        ILogger<IRepositoryBackupService> logger = default)
    {
        _repoPathService = repoPathService;
        // With no logger passed, _logger stays null and the error logging below is skipped.
        _logger = logger?.GetLoggerOrDefault<IRepositoryBackupService>();
    }

    public string GetLatestBackup()
    {
        return GetAvailableBackups().FirstOrDefault();
    }

    /// <summary>
    /// Lists backup file names newest first by file creation time, not by the timestamp in the
    /// name. The list is empty when the Backups folder does not exist yet.
    /// </summary>
    public List<string> GetAvailableBackups()
    {
        var repoPath = _repoPathService.GetRepoPath();
        repoPath = repoPath?.TrimEnd('\\').TrimEnd('/');
        if (String.IsNullOrEmpty(repoPath))
        {
            return null;
        }

        var backupsDir = Path.Combine(repoPath, "Backups");
        if (!Directory.Exists(backupsDir))
        {
            return new List<string>();
        }

        return Directory
            .GetFiles(backupsDir, "*.zip")
            .OrderByDescending(x => new FileInfo(x).CreationTime)
            .Select(Path.GetFileName)
            .ToList();
    }

    /// <summary>
    /// Expects a bare file name inside Backups, throws if it is missing, and reads the whole
    /// archive into memory.
    /// </summary>
    public byte[] GetBackupFileAsZip(string backupFile)
    {
        var repoPath = _repoPathService.GetRepoPath();
        repoPath = repoPath?.TrimEnd('\\').TrimEnd('/');
        if (String.IsNullOrEmpty(repoPath))
        {
            return null;
        }

        var backupFilePath = Path.Combine(repoPath, "Backups", backupFile);
        if (!File.Exists(backupFilePath))
        {
            throw new Exception($"Missing backup file '{backupFile}'");
        }

        return File.ReadAllBytes(backupFilePath);
    }

    /// <summary>
    /// Removes expired backups, then zips the repository and returns only the new archive's file
    /// name.
    /// </summary>
    public string BackupRepository(int daysToKeep = 0)
    {
        var repoPath = _repoPathService.GetRepoPath();
        repoPath = repoPath?.TrimEnd('\\').TrimEnd('/');
        if (String.IsNullOrEmpty(repoPath))
        {
            return null;
        }

        var backupsDir = Path.Combine(repoPath, "Backups");
        Directory.CreateDirectory(backupsDir);

        // clean up old backups
        if (daysToKeep > 0)
        {
            var today = DateTime.Today;
            // With daysToKeep 7, the cut-off is today's midnight minus seven days. Older archives
            // are deleted one by one, and a failure on one is logged without stopping the rest.
            var backupGateDate = today.AddDays(Math.Max(daysToKeep, 1) * -1);

            var filesToClean = Directory.GetFiles(backupsDir, "*.zip");
            foreach (var file in filesToClean)
            {
                try
                {
                    var fInfo = new FileInfo(file);
                    if (fInfo.CreationTime < backupGateDate)
                    {
                        fInfo.Delete();
                    }
                }
                catch (Exception e)
                {
                    _logger?.LogError(e, $"Failed to delete backup file '{file}'");
                }
            }
        }

        // create the backup
        var zipFile = $"SoltaRo_Backup_{DateTime.Now:yyyy-MM-dd HH.mm.ss}.zip";
        // The timestamp uses dots between time parts because colons are not valid in Windows file
        // names.
        using (var fs = new FileStream(Path.Combine(backupsDir, zipFile), FileMode.Create))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, true))
        {
            // get existing repo segments
            var repoSegments = Directory.GetDirectories(Path.Combine(repoPath, "Segments"));

            // Excludes scratch data, the audit log and Backups itself. The excluded Backups folder
            // keeps the archive being written from being zipped into itself.
            var ignoredDirectories = new List<string>()
            {
                Path.Combine(repoPath, "Transient"),
                Path.Combine(repoPath, "Backups"),
                Path.Combine(repoPath, "AuditLog"),
            };

            foreach (var segment in repoSegments)
            {
                ignoredDirectories.Add(Path.Combine(segment, "Preview"));
                ignoredDirectories.Add(Path.Combine(segment, "Execution"));
                ignoredDirectories.Add(Path.Combine(segment, "Writeback", "History"));
                ignoredDirectories.Add(Path.Combine(segment, "Writeback", "Upload"));
            }

            // zip everything else (according to the ignored directory list)
            foreach (var fileName in Directory.GetFiles(repoPath, "*", SearchOption.AllDirectories))
            {
                // Exclusion is a plain prefix test on the absolute file path.
                if (!ignoredDirectories.Any(x => fileName.StartsWith(x)))
                {
                    // Entry names are relative to the trimmed root. For example, with a root of
                    // "/repo/", "/repo/Config/a.json" becomes "Config/a.json".
                    var entryName = fileName.Replace(repoPath, String.Empty).TrimStart('\\', '/');
                    zip.CreateEntryFromFile(fileName, entryName, CompressionLevel.Fastest);
                }
            }

            return zipFile;
        }
    }
}
