/*
 * Persists load balancer server entries in repository storage as one JSON item per server at
 * "LoadBalancer/{Id}.json", and lists them from the "LoadBalancer" folder. Writes broadcast a
 * named change event through the customer event service. Each instance subscribed to that event
 * raises OnChange when it arrives. Writes and deletes run inside an audit object context when an
 * audit service is present.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using Microsoft.Extensions.Logging;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer
{
    public class LoadBalancerRepositoryService : ILoadBalancerRepositoryService
    {
        private readonly IRepositoryStorageService _repositoryStorageService;
        private readonly IAuditService _auditService;
        private readonly ICustomerEventService _customerEventService;
        private readonly ILogger _logger;

        public event Action OnChange;

        public LoadBalancerRepositoryService(IRepositoryStorageService repositoryStorageService,
            IAuditService auditService = null,
            ICustomerEventService customerEventService = null,
            ILogger<IRemoteJobRepositoryService> logger = null)
        {
            _repositoryStorageService = repositoryStorageService;
            _auditService = auditService;
            _customerEventService = customerEventService;
            _logger = LogUtils.GetLoggerOrDefault<IRemoteJobRepositoryService>(logger);
            
            _logger.LogConstruction(this);

            // Without a customer event service, this class never raises OnChange.
            if (_customerEventService != null)
            {
                _customerEventService.OnInvokeEvent += OnCustomerEventServiceOnOnInvokeEvent;
            }
        }

        private void OnCustomerEventServiceOnOnInvokeEvent(string eventName, string args)
        {
            if (eventName == "ILoadBalancerRepositoryService.OnChange")
            {
                OnChange?.Invoke();
            }
        }

        public void WriteEntry(LoadBalancerServerItem loadBalancerServerItem)
        {
            _logger?.LogCall(this, new Dictionary<string, string>
            {
                { "loadBalancerServerItem", loadBalancerServerItem.Id }
            });
            
            // The constructor allows _auditService to be omitted, so the audit context is only
            // opened when it is present.
            using (_auditService?.SetObjectContext(ObjectCategoryEnum.Integration, "Internals",
                       loadBalancerServerItem.Id))
            {
                // The key is built from the entry's Id alone, so two items with the same Id share
                // one storage key.
                _repositoryStorageService.SetItem("LoadBalancer/" + loadBalancerServerItem.Id + ".json", loadBalancerServerItem);

                // Broadcast only after SetItem returns.
                _customerEventService?.InvokeEvent("ILoadBalancerRepositoryService.OnChange", null);
            }
        }

        public LoadBalancerServerItem GetEntry(string id)
        {
            _logger?.LogCall(this, new Dictionary<string, string>
            {
                { "id", id }
            });
            
            // Reads the same key that WriteEntry builds from the Id.
            var item = _repositoryStorageService.GetItem<LoadBalancerServerItem>(
                "LoadBalancer/" + id + ".json");

            return item;
        }

        public List<LoadBalancerServerItem> GetEntries()
        {
            // Reads the whole folder and, unlike the other methods, logs no call.
            return _repositoryStorageService.GetItems<LoadBalancerServerItem>("LoadBalancer");
        }

        public void DeleteEntry(string id)
        {
            _logger?.LogCall(this, new Dictionary<string, string>
            {
                { "id", id }
            });
            
            using (_auditService?.SetObjectContext(ObjectCategoryEnum.Integration, "Internals",
                       id))
            {
                // Unlike WriteEntry, deleting sends no change event, so OnChange is not raised for
                // removals.
                _repositoryStorageService.DeleteItem("LoadBalancer/" + id + ".json");
            }
        }
    }
}
