/*
 * Hands out uniquely named paths inside one temporary session folder, which it gets from the
 * transient storage provider when it is built and disposes along with itself.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution;
using ElneNia.Utils.Static;
using System;
using System.IO;
namespace ElneNia.SoltaRo.BusinessLayer.Execution;

public class TempFileService : ITempFileService, IDisposable
{
    private readonly ITransientStorageProvider _transientStorageProvider;
    private readonly IDisposableSessionFolder _tempFolder;

    public TempFileService(ITransientStorageProvider transientStorageProvider)
    {
        _transientStorageProvider = transientStorageProvider;
        // The folder is fetched once, so every path this instance returns lies inside it.
        _tempFolder = _transientStorageProvider.GetTemporaryFolder();
    }

    public string CreateTempFile(string extension = "")
    {
        // The extension is appended as given, so callers include the leading dot, as in ".rar".
        return _tempFolder.GetFullFilePath(Utility.CreateId() + extension);
    }

    public string CreateTempFolder()
    {
        var tempFolder = _tempFolder.GetFullFilePath(Utility.CreateId());
        // Unlike CreateTempFile, the subfolder is created on disk before its path is returned.
        Directory.CreateDirectory(tempFolder);
        return tempFolder;
    }

    public void Dispose()
    {
        _tempFolder.SafeDispose();
    }
}
