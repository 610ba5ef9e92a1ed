/*
 * Declares synchronous calls that walk the workspace, model and module hierarchy, each call taking
 * the ids of the levels above it. Module data is read by running a query and then asking for its
 * status and data by query id. Data is written by posting a mutation and then asking for its
 * status.
 */
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API;

public interface IAnaplanAPI
{
    UserInformation GetActiveUser();
    SupportedFeatures GetSupportedFeatures();
    List<Workspace> GetWorkspaces();
    List<AnaplanModel> GetModels(string workspaceId);
    List<AnaplanModule> GetModules(string workspaceId, string modelId);
    RefreshModuleResult RefreshModule(string workspaceId, string modelId, string moduleId);
    AnaplanModule GetModule(string workspaceId, string modelId, string moduleId);
    List<Dimension> GetModuleDimensions(string workspaceId, string modelId, string moduleId);
    /// <summary>
    /// Line items, dimension members and query data come back in pages chosen by limit and offset.
    /// </summary>
    GetModuleLineItemsResult GetModuleLineItems(string workspaceId, string modelId, string moduleId, int limit, int offset);
    DimensionDetail GetModuleDimension(string workspaceId, string modelId, string moduleId, string dimensionId);
    GetDimensionMembersResult GetDimensionMembers(string workspaceId, string modelId, string moduleId, string dimensionId, int limit, int offset);
    ModuleQueryResult RunModuleQuery(string workspaceId, string modelId, string moduleId, ModuleQueryRequest moduleQueryRequest);
    ModuleQueryStatus GetModuleQueryStatus(string workspaceId, string modelId, string moduleId, string queryId);
    GetModuleQueryDataResult GetModuleQueryData(string workspaceId, string modelId, string moduleId, string queryId, int limit, int offset);
    PostMutationResult PostMutation(string workspaceId, string modelId, string moduleId, PostMutationRequest request);
    PostMutationStatusResult GetPostMutationStatus(string workspaceId, string modelId, string moduleId, string queryId);
}
