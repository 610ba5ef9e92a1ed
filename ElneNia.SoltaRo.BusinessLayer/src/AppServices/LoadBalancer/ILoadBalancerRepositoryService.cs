/*
 * Declares a store of load balancer server items keyed by string id, with an OnChange event;
 * GetEntry may return null.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.LoadBalancer
{
    public interface ILoadBalancerRepositoryService
    {
        event Action? OnChange;

        void WriteEntry(LoadBalancerServerItem loadBalancerServerItem);

        LoadBalancerServerItem? GetEntry(string id);

        List<LoadBalancerServerItem> GetEntries();

        void DeleteEntry(string id);
    }
}
