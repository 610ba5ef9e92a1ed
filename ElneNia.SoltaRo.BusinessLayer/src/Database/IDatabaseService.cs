/*
 * Creates, renames and deletes models by DatabaseModelTypeEnum, and loads or saves cubes and app
 * settings.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.BusinessLayer.Database.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;

namespace ElneNia.SoltaRo.BusinessLayer.Database;

public interface IDatabaseService
{
    string Create(DatabaseModelTypeEnum type, string name);
    void Rename(string id, string name);
    void Delete(string id);

    AppSettingsModel GetAppSettings();
    void SaveAppSettings(AppSettingsModel settings);
    List<IProjectModel> GetCubes();
    /// <summary>
    /// GetCubeEtag returns only the etag string for a cube id; SaveCubeAs returns a string for the
    /// copy named newName.
    /// </summary>
    string GetCubeEtag(string id);
    IProjectModel GetCube(string id);
    void SaveCube(IProjectModel cube);
    string SaveCubeAs(IProjectModel cube, string newName);
}
