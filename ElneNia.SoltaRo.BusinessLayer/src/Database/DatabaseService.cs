/*
 * Abstract base that stores named "cube" records and the application settings through a database
 * repository. It wraps save models in CubeModel and AppSettingsModel on the way out and converts
 * them back with ToSaveModel on the way in. One lock object serialises repository access within an
 * instance, so a name check and the write after it happen together. Cube names must be unique
 * ignoring case: Create, Rename and SaveCubeAs throw on a clash, while SaveCube keeps the stored
 * name.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database.Model;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.Database
{
    public abstract class DatabaseService : IDatabaseService
    {
        private readonly IDatabaseRepositoryService _databaseRepositoryService;
        private readonly ILogger _logger;
        /// <summary>
        /// This lock is per instance, so it only orders calls made through the same service object.
        /// </summary>
        private readonly object _lock = new();

        protected DatabaseService(IDatabaseRepositoryService databaseRepositoryService, ILogger<IDatabaseService> logger = null)
        {
            _databaseRepositoryService = databaseRepositoryService;
            _logger = LogUtils.GetLoggerOrDefault<IDatabaseService>(logger);
            _logger.LogConstruction(this, null);
        }

        /// <summary>
        /// Whatever the type, a SaveCubeModel is stored, but CollisionCheck only rejects names for
        /// the Cube type.
        /// </summary>
        public string? Create(DatabaseModelTypeEnum type, string name)
        {
            _logger.LogCall(this, new() { { "type", type.ToString() }, { "name", name } });
            _logger.LogDebug("Create {type} '{name}'", type.ToString(), name);
            lock (_lock)
            {
                string? id = Utility.CreateId();
                List<ISaveProjectModel>? cubeModels = _databaseRepositoryService.GetCubes().ToList();
                CollisionCheck(type, name, cubeModels);
                _databaseRepositoryService.SetCube(new SaveCubeModel { Id = id, Name = name });
                return id;
            }
        }

        /// <summary>
        /// An unknown id does nothing. The check includes the cube being renamed, so renaming
        /// "Sales" to "sales" throws.
        /// </summary>
        public void Rename(string id, string name)
        {
            _logger.LogCall(this, new() { { "id", id }, { "name", name } });
            lock (_lock)
            {
                List<ISaveProjectModel>? cubeModels = _databaseRepositoryService.GetCubes();
                ISaveProjectModel? cubeModel = cubeModels.FirstOrDefault(x => x.Id == id);
                if (cubeModel != null)
                {
                    CollisionCheck(DatabaseModelTypeEnum.Cube, name, cubeModels);
                    cubeModel.Name = name;
                    _databaseRepositoryService.SetCube(cubeModel);
                }
            }
        }

        public void Delete(string id)
        {
            _logger.LogCall(this, new() { { "id", id } });
            lock (_lock)
            {
                // The cube is fetched first, and its own Id is passed to DeleteCube.
                ISaveProjectModel? cubeModel = _databaseRepositoryService.GetCube(id);
                _databaseRepositoryService.DeleteCube(cubeModel.Id);
            }
        }

        public AppSettingsModel GetAppSettings()
        {
            _logger.LogCall(this);
            lock (_lock)
            {
                return new AppSettingsModel(_databaseRepositoryService.GetAppSettings());
            }
        }

        public void SaveAppSettings(AppSettingsModel settings)
        {
            _logger.LogCall(this);
            // Conversion runs outside the lock; only the repository write is serialised.
            SaveAppSettingsModel? saveSettings = settings.ToSaveModel();
            lock (_lock)
            {
                _databaseRepositoryService.SetAppSettings(saveSettings);
            }
        }

        public List<IProjectModel> GetCubes()
        {
            _logger.LogCall(this);
            lock (_lock)
            {
                // Reading and wrapping both happen inside the lock.
                return _databaseRepositoryService.GetCubes()
                    .Select(x =>
                    {
                        return new CubeModel(x);
                    })
                    .ToList<IProjectModel>();
            }
        }

        public string? GetCubeEtag(string id)
        {
            _logger.LogCall(this, new() { { "id", id } });
            lock (_lock)
            {
                return _databaseRepositoryService.GetCube(id).Etag;
            }
        }

        public IProjectModel GetCube(string id)
        {
            _logger.LogCall(this, new() { { "id", id } });
            // GetCubeInternal holds the lock only for the read and builds the CubeModel outside
            // it.
            return GetCubeInternal(id);
        }

        public void SaveCube(IProjectModel cube)
        {
            _logger.LogCall(this, new() { { "id", cube.Id } });
            ISaveProjectModel? saveCube = cube.ToSaveModel();
            lock (_lock)
            {
                // The stored name overwrites the incoming one, so saving content never renames;
                // renaming goes through Rename.
                ISaveProjectModel? cubeModel = _databaseRepositoryService.GetCube(cube.Id);
                saveCube.Name = cubeModel.Name;
                _databaseRepositoryService.SetCube(saveCube);
            }
        }

        /// <summary>
        /// Stores a copy under a new id and name, and leaves the source cube untouched.
        /// </summary>
        public string? SaveCubeAs(IProjectModel cube, string newName)
        {
            _logger.LogCall(this, new() { { "id", cube.Id }, { "newName", newName } });
            ISaveProjectModel? saveCube = cube.ToSaveModel();
            lock (_lock)
            {
                List<ISaveProjectModel>? cubeModels = _databaseRepositoryService.GetCubes();
                CollisionCheck(DatabaseModelTypeEnum.Cube, newName, cubeModels);
                saveCube.Id = Utility.CreateId();
                saveCube.Name = newName;
                _databaseRepositoryService.SetCube(saveCube);
                return saveCube.Id;
            }
        }

        /// <summary>
        /// Compares names by ToLower, so "Sales" clashes with "SALES"; it does nothing for non-Cube
        /// types.
        /// </summary>
        private void CollisionCheck(DatabaseModelTypeEnum type, string sourceName, List<ISaveProjectModel> cubeModels)
        {
            if (type == DatabaseModelTypeEnum.Cube)
            {
                ISaveProjectModel? existing = cubeModels.FirstOrDefault(x =>
                {
                    return x.Name.ToLower() == sourceName.ToLower();
                });
                if (existing != null)
                {
                    throw new Exception($"An item by the name '{sourceName}' already exists in this folder.");
                }
            }
        }

        /// <summary>
        /// Adds " (1)", " (2)" and so on until the name is free. For example, with "Sales" and
        /// "sales (1)" taken, "Sales" becomes "Sales (2)".
        /// </summary>
        private string GetNameWithoutCollision(DatabaseModelTypeEnum type, string sourceName, List<ISaveProjectModel> cubeModels)
        {
            int idx = 0;
            string? targetName = sourceName;
            while (IsCollision(type, targetName, cubeModels))
            {
                idx++;
                targetName = $"{sourceName} ({idx})";
            }
            return targetName;
        }

        /// <summary>
        /// Uses the same case-insensitive rule as CollisionCheck, but returns the result instead of
        /// throwing.
        /// </summary>
        private bool IsCollision(DatabaseModelTypeEnum type, string sourceName, List<ISaveProjectModel> cubeModels)
        {
            if (type == DatabaseModelTypeEnum.Cube)
            {
                return cubeModels.Any(x =>
                {
                    return x.Name.ToLower() == sourceName.ToLower();
                });
            }
            return false;
        }

        private IProjectModel GetCubeInternal(string id)
        {
            ISaveProjectModel? cube;
            lock (_lock)
            {
                cube = _databaseRepositoryService.GetCube(id);
            }
            return new CubeModel(cube);
        }
    }
}
