/*
 * Gives the browse calls straight to the API and caches one module data provider per workspace,
 * model and module, so repeat requests reuse the provider and its loaded metadata.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;

/// <summary>
/// Lists workspaces, models and modules, and hands out one module provider per module, its
/// metadata loaded on first use.
/// </summary>
public class AnaplanDataProvider : IAnaplanDataProvider
{
    private readonly IAnaplanAPI _api;
    private readonly ILogger _logger;
    private readonly Dictionary<string, IModuleDataProvider> _moduleProviders = new();

    public AnaplanDataProvider(IAnaplanAPI api, ILogger logger)
    {
        _api = api;
        _logger = logger;
    }

    public List<Workspace> GetWorkspaces() => _api.GetWorkspaces();

    public List<AnaplanModel> GetModels(string workspaceId) => _api.GetModels(workspaceId);

    public List<AnaplanModule> GetModules(string workspaceId, string modelId) => _api.GetModules(workspaceId, modelId);

    public IModuleDataProvider GetModuleDataProvider(string workspaceId, string modelId, long moduleId)
    {
        // The lock covers creation and LoadMetadata, so two callers asking for the same module
        // never both load it; loads for different modules also wait on each other.
        lock (_moduleProviders)
        {
            // E.g. workspace "w1", model "m1" and module 42 give the key "w1|m1|42".
            var key = $"{workspaceId}|{modelId}|{moduleId}";
            if (!_moduleProviders.TryGetValue(key, out var provider))
            {
                provider = new ModuleDataProvider(_api, workspaceId, modelId, moduleId, _logger);
                // Cached only after the load returns, so if LoadMetadata throws, nothing is stored
                // and the next call tries again.
                provider.LoadMetadata();
                _moduleProviders[key] = provider;
            }
            return provider;
        }
    }
}
