/*
 * Reads and writes application-wide common settings as Settings/settings.json in repository
 * storage. Each read also copies the MaskValues flag into the global used for log masking, so that
 * flag follows the last GetSettings call rather than the last save. Saves are audited through a
 * service fetched from the factory on each call, then broadcast through the customer event
 * service. The class raises OnSettingsChanged only when that broadcast arrives back through its
 * own OnInvokeEvent subscription.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Audit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Settings;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Settings;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class SettingsRepositoryService : ISettingsRepositoryService
{
    private readonly IRepositoryStorageService _repositoryStorageService;
    private readonly IAuditServiceFactory _auditServiceFactory;
    private readonly ICustomerEventService? _customerEventService;
    private readonly ILogger _logger;

    /// <summary>
    /// Never fires when no customer event service is injected, because the hub handler is its only
    /// trigger.
    /// </summary>
    public event Action? OnSettingsChanged;

    public SettingsRepositoryService(IRepositoryStorageService repositoryStorageService, IAuditServiceFactory auditServiceFactory, ICustomerEventService? customerEventService = null, ILogger<ISettingsRepositoryService>? logger = null)
    {
        _repositoryStorageService = repositoryStorageService;
        _auditServiceFactory = auditServiceFactory;
        _customerEventService = customerEventService;
        _logger = logger.GetLoggerOrDefault<ISettingsRepositoryService>();
        _logger.LogConstruction(this);

        if (_customerEventService != null)
        {
            _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
        }
    }

    private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
    {
        if (eventName == nameof(ISettingsRepositoryService) + "." + nameof(OnSettingsChanged))
        {
            OnSettingsChanged?.Invoke();
        }
    }

    public ICommonSettings GetSettings()
    {
        _logger.LogCall(this);
        CommonSettings settings = _repositoryStorageService.GetItemOrCreate<CommonSettings>("Settings/settings.json");
        // This runs on every read, so after SetSettings the mask flag keeps its old value until
        // settings are read again.
        Globals.MASK_VALUES_FOR_LOGGING = settings.MaskValues;
        return settings;
    }

    public void SetSettings(ICommonSettings settings)
    {
        _logger.LogCall(this);
        // The audit service is resolved from the factory on each save rather than held in a field.
        // The context covers the storage write until the method ends.
        using var context = _auditServiceFactory.GetAuditService().SetObjectContext(ObjectCategoryEnum.Api, "AppSettings");
        _repositoryStorageService.SetItem("Settings/settings.json", settings);
        _customerEventService?.InvokeEvent(nameof(ISettingsRepositoryService) + "." + nameof(OnSettingsChanged), null);
    }
}
