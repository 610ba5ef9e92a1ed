/*
 * Manages a scratch area named "Transient" under the repository root for short-lived working
 * folders. The constructor creates the root, GetTempFolder hands out subfolders, and Cleanup
 * removes the whole area.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;

using Microsoft.Extensions.Logging;

public class LocalDiskStorage : ILocalDiskStorage
{
    private readonly ILogger _logger;
    private readonly string _baseFolder;

    public LocalDiskStorage(IRepoPathService repoPathService, ILogger<ILocalDiskStorage> logger = default)
    {
        _logger = logger.GetLoggerOrDefault<ILocalDiskStorage>();
        _baseFolder = Path.Combine(repoPathService.GetRepoPath(), "Transient");
        Directory.CreateDirectory(_baseFolder);

        _logger.LogConstruction(this, new()
        {
            ["BaseFolder"] = _baseFolder,
        });
    }

    /// <summary>
    /// Deletes the entire scratch tree and swallows any failure, so a locked file silently leaves
    /// the tree behind. GetTempFolder still works afterwards, because Directory.CreateDirectory
    /// recreates the missing root.
    /// </summary>
    public void Cleanup()
    {
        _logger.LogCall(this);

        try
        {
            if (Directory.Exists(_baseFolder))
            {
                Directory.Delete(_baseFolder, true);
            }

            _logger.LogDebug("Local storage folder '{path}' deleted", _baseFolder);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// The folder is created if missing. The debug message is logged either way.
    /// </summary>
    public string GetTempFolder(string path)
    {
        _logger.LogCall(this, new() { { nameof(path), path } });
        var tempFolder = Path.Combine(_baseFolder, path);

        // folder does not exist so we create it
        if (!Directory.Exists(tempFolder))
        {
            Directory.CreateDirectory(tempFolder);
        }

        _logger.LogDebug("Local storage folder '{path}' created", tempFolder);

        return tempFolder;
    }
}
