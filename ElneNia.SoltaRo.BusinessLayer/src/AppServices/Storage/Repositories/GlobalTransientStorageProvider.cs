/*
 * Gives each provider instance its own temporary root under the local disk temp folder
 * "Tenant\{new id}". GetTemporaryFolder creates a fresh uniquely named subfolder for each call and
 * wraps it in a DisposableSessionFolder. Dispose deletes the whole root, including any subfolders
 * not yet disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Model;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class GlobalTransientStorageProvider : IGlobalTransientStorageProvider
{
    private readonly ILogger _logger;
    private readonly string _baseFolder;

    public GlobalTransientStorageProvider(ILocalDiskStorage localDiskStorage, ILogger<IGlobalTransientStorageProvider>? logger = null)
    {
        _logger = LogUtils.GetLoggerOrDefault<IGlobalTransientStorageProvider>(logger);
        
        // A new id per instance keeps separate providers from sharing or deleting each other's
        // folders.
        _baseFolder = localDiskStorage.GetTempFolder("Tenant\\" + Utility.CreateId());
        
        ContextualLoggerUtils.LogConstruction(_logger, this, new Dictionary<string, string?>
        {
            {"BaseFolder",  _baseFolder}
        });
    }
    
    public IDisposableSessionFolder GetTemporaryFolder()
    {
        ContextualLoggerUtils.LogCall(_logger, this);
        
        // The root is created on demand, including again after Dispose has deleted it.
        if (!Directory.Exists(_baseFolder))
        {
            Directory.CreateDirectory(_baseFolder);
            _logger.LogDebug("Local storage folder '{path}' created", _baseFolder);
        }
        
        var path = Path.Combine(_baseFolder, Utility.CreateId());
        Directory.CreateDirectory(path);

        // The subfolder is not tracked here; the returned object is handed the path and the
        // logger.
        return new DisposableSessionFolder(path, _logger);
    }
    
    public void Dispose()
    {
        ContextualLoggerUtils.LogDisposal(_logger, this, new Dictionary<string, string?>
        {
            {"baseFolder",  _baseFolder}
        });
        
        // Any error while deleting is swallowed, so Dispose never throws, though the folder may
        // then remain on disk.
        try
        {
            if (Directory.Exists(_baseFolder))
            {
                Directory.Delete(_baseFolder, recursive: true);
                _logger.LogDebug("Local storage folder '{path}' deleted", _baseFolder);
            }
        }
        catch (Exception)
        {
        }
    }
}
