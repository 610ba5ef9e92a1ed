/*
 * Folder and job tree service: it builds a navigation hierarchy, creates folders or jobs under an
 * optional parent, moves or copies items, and saves, exports, imports and sends jobs to other
 * workspaces.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.Database;

public interface IDatabaseServiceRW
{
    List<NavigationModelRw> GetNavigationHierarchy();
    string Create(DatabaseModelTypeEnumRw type, string name, string parentId = null);
    void Rename(string id, string name);
    /// <summary>
    /// The copy flag chooses between moving and copying, for one item or for a list of ids.
    /// </summary>
    void Move(string id, string parentId, bool copy);
    void MoveMultiple(List<string> selectedItemIds, string parentId, bool copy);
    void Delete(string id);

    /// <summary>
    /// One string is matched as an id, a name or a path, and the match may return several jobs.
    /// </summary>
    List<IProjectModelRw> GetJobsByIdNameOrPath(string itemIdNameOrPath);
    List<IProjectModelRw> GetJobs();
    string GetJobEtag(string id);
    IProjectModelRw GetJob(string id);
    void SaveJob(IProjectModelRw job);
    string SaveJobAs(IProjectModelRw job, string newName);
    Task<byte[]> GetJobsExportZip(List<string> selectedItemIds);
    /// <summary>
    /// Import takes a target parent and an overwrite flag, starting either from a zip stream or
    /// from a migration model that is already built.
    /// </summary>
    Task ImportJobsZip(Stream zipStream, string parentId, bool overwrite);
    Task ImportMigrationModel(MigrationModelRw importModel, string parentId, bool overwrite);
    Task SendJobsToWorkspace(List<string> selectedItemIds, string targetWorkspaceId);
}
