/*
 * Describes a user of a customer account, with its registration email, last known claims, an
 * access flag, and license and role types held as enums; created and modified times come from
 * ITrackedObject.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface ICustomerUser : ITrackedObject
{
    public long Id { get; set; }

    public string RegistrationEmail { get; set; }
    public LastKnownClaims LastKnownClaims { get; set; }
    public CustomerAccount CustomerAccount { get; set; }

    public bool AccessEnabled { get; set; }
    public CustomerUserLicenseTypesEnum LicenseTypeId { get; set; }
    public CustomerUserRoleTypesEnum RoleTypeId { get; set; }
}
