/*
 * Holds one customer user: registration email, last known claims, and the owning customer account
 * by id and by object. It also keeps an access flag, licence and role types as lookup object plus
 * enum key, and created and modified times.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class CustomerUser : ICustomerUser
    {
        public long Id { get; set; }
        public string RegistrationEmail { get; set; }
        /// <summary>
        /// A nested object with identity values: UID, names, email and tenant id.
        /// </summary>
        public LastKnownClaims LastKnownClaims { get; set; }
        public virtual long CustomerAccountId { get; set; }
        public CustomerAccount CustomerAccount { get; set; }
        public bool AccessEnabled { get; set; }
        public virtual CustomerUserLicenseType LicenseType { get; set; }
        public CustomerUserLicenseTypesEnum LicenseTypeId { get; set; }
        public virtual CustomerUserRoleType RoleType { get; set; }
        public CustomerUserRoleTypesEnum RoleTypeId { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }
}
