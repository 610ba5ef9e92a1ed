/*
 * Disposable repository that keeps cubes as ISaveProjectModel, along with application settings. It
 * supports lookup by id or by name, light StorageItem metadata listings, and zip export and import
 * through MigrationModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IDatabaseRepositoryService : IDisposable
{
    event Action<string> OnCubeUpdated;

    void DeleteDatabase();

    SaveAppSettingsModel GetAppSettings();
    void SetAppSettings(SaveAppSettingsModel settings);
    List<StorageItem> GetCubesMetadata();
    List<ISaveProjectModel> GetCubes();
    ISaveProjectModel GetCube(string id);
    ISaveProjectModel GetCubeByName(string cubeName);
    void SetCube(ISaveProjectModel cube);
    void DeleteCube(string id);
    byte[] GetCubesExportAsZipBytes(MigrationModel exportMigrationModel);
    /// <summary>
    /// Reading a zip returns a MigrationModel instead of storing cubes; OnImportCubes is a separate
    /// call.
    /// </summary>
    Task<MigrationModel> GetImportModelFromZipStream(Stream zipStream);
    void OnImportCubes();
}
