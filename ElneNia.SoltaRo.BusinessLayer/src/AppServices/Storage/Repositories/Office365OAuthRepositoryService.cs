/*
 * Stores Office 365 OAuth tokens and Graph auth settings as JSON items under the AzureOAuth folder
 * of repository storage: one file per token name, plus a shared settings.json. Token writes and
 * deletes run inside an audit object context when an audit service is supplied. Each then
 * broadcasts a named event through the customer event service. The class listens on that same
 * service and raises OnTokenUpdated only when the broadcast comes back, so subscribers are
 * notified through the event hub rather than directly by the writer.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class Office365OAuthRepositoryService : IOffice365OAuthRepositoryService
{
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly ICustomerEventService? _customerEventService;
    private readonly IAuditService? _auditService;
    private readonly ILogger _logger;

    /// <summary>
    /// Raised only from the customer event handler, so it never fires when no customer event
    /// service is injected.
    /// </summary>
    public event Action? OnTokenUpdated;

    public Office365OAuthRepositoryService(IRepositoryStorageService repositoryStorageService, ICustomerEventService? customerEventService = null, IAuditService? auditService = null, ILogger<IOffice365OAuthRepositoryService>? logger = null)
    {
        _repositoryStorageService = repositoryStorageService;
        _customerEventService = customerEventService;
        _auditService = auditService;
        _logger = logger.GetLoggerOrDefault<IOffice365OAuthRepositoryService>();
        _logger.LogConstruction(this);

        if (_customerEventService != null)
        {
            _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
        }
    }

    /// <summary>
    /// Filters hub events by the string "IOffice365OAuthRepositoryService.OnTokenUpdated", which is
    /// the same name ClearToken and UpdateToken send.
    /// </summary>
    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
    {
        if (eventName == nameof(IOffice365OAuthRepositoryService) + "." + nameof(OnTokenUpdated))
        {
            OnTokenUpdated?.Invoke();
        }
    }

    public Oauth2Token GetToken(string name)
    {
        _logger.LogCall(this);
        // Path example: the name "graph" maps to AzureOAuth/graph.json.
        return _repositoryStorageService.GetItemOrCreate<Oauth2Token>($"AzureOAuth/{name}.json");
    }

    public void ClearToken(string name)
    {
        _logger.LogCall(this);
        // The context is null when no audit service is injected, and using accepts null. Otherwise
        // the deletion is recorded against category Api, type "AzureOAuthToken" and the token name
        // until the method returns.
        using var context = _auditService?.SetObjectContext(ObjectCategoryEnum.Api, "AzureOAuthToken", name);
        _repositoryStorageService.DeleteItem($"AzureOAuth/{name}.json");
        _customerEventService?.InvokeEvent(nameof(IOffice365OAuthRepositoryService) + "." + nameof(OnTokenUpdated), null);
    }

    public void UpdateToken(string name, Oauth2Token token)
    {
        _logger.LogCall(this);
        using var context = _auditService?.SetObjectContext(ObjectCategoryEnum.Api, "AzureOAuthToken", name);
        _repositoryStorageService.SetItem($"AzureOAuth/{name}.json", token);
        _customerEventService?.InvokeEvent(nameof(IOffice365OAuthRepositoryService) + "." + nameof(OnTokenUpdated), null);
    }

    /// <summary>
    /// Unlike token updates, this sends no hub event, so OnTokenUpdated subscribers are not told
    /// about settings changes.
    /// </summary>
    public void SetGraphAuthSettings(GraphAuthSettings settings)
    {
        using var context = _auditService?.SetObjectContext(ObjectCategoryEnum.Api, "AzureOAuth", settings.TenantId);
        _repositoryStorageService.SetItem($"AzureOAuth/settings.json", settings);
    }

    public GraphAuthSettings GetGraphAuthSettings()
    {
        return _repositoryStorageService.GetItemOrCreate<GraphAuthSettings>("AzureOAuth/settings.json");
    }

    public bool TokenExists(string name)
    {
        return _repositoryStorageService.ItemExists($"AzureOAuth/{name}.json");
    }
}
