/*
 * Lists workspaces, models and modules and hands out a data provider for one module. Module ids
 * are longs here, while IAnaplanAPI takes them as strings.
 */
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;

public interface IAnaplanDataProvider
{
    List<AnaplanModule> GetModules(string workspaceId, string modelId);
    List<AnaplanModel> GetModels(string workspaceId);
    List<Workspace> GetWorkspaces();
    IModuleDataProvider GetModuleDataProvider(string workspaceId, string modelId, long moduleId);
}
