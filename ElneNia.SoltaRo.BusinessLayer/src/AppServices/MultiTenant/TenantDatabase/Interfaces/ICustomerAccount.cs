/*
 * Describes a tenant customer account. Id and Name come from IModelObject and timestamps from
 * ITrackedObject. The account links a region, separate web and function application instances and
 * an OIDC configuration, and holds access, license and writeback settings.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface ICustomerAccount : IModelObject, ITrackedObject
{
    public string CustomerId { get; set; }
    public CustomerAccountSlaTypesEnum SlaTypeId { get; set; }
    public Region Region { get; set; }
    public ApplicationInstance WebApplication { get; set; }
    public ApplicationInstance FunctionApplication { get; set; }
    public OidcConfiguration OidcConfiguration { get; set; }
    public bool AccessEnabled { get; set; }
    public bool LicenseEnabled { get; set; }
    public string LicenseKey { get; set; }
    public int UserCount { get; set; }
    public bool WritebackEnabled { get; set; }
}
