/*
 * Exposes the customer id and that customer's account entry, which may be null.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant
{
    public interface ICustomerInfoProvider
    {
        string CustomerId { get; }

        CustomerAccountEntry? GetCustomerInfo();
    }
}
