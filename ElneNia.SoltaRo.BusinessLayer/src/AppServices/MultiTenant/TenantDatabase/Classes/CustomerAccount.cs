/*
 * Holds one customer account: name and customer id, SLA type, region, a web and a function
 * application instance, OIDC settings, access, licence and writeback flags, licence key, type and
 * expiry, user count, and created and modified times.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class CustomerAccount : ICustomerAccount
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string CustomerId { get; set; }
        public virtual CustomerAccountSlaType SlaType { get; set; }
        public CustomerAccountSlaTypesEnum SlaTypeId { get; set; }
        public virtual long RegionId { get; set; }
        public Region Region { get; set; }
        /// <summary>
        /// Both WebApplication and FunctionApplication point at ApplicationInstance rows, each
        /// through its own id property, so one account links to two instances.
        /// </summary>
        public virtual long WebApplicationId { get; set; }
        public ApplicationInstance WebApplication { get; set; }
        public virtual long FunctionApplicationId { get; set; }
        public ApplicationInstance FunctionApplication { get; set; }
        public OidcConfiguration OidcConfiguration { get; set; }
        public bool AccessEnabled { get; set; }
        public bool LicenseEnabled { get; set; }
        public string LicenseKey { get; set; }
        public int UserCount { get; set; }
        public bool WritebackEnabled { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public string LicenseType { get; set; }
        /// <summary>
        /// Non-nullable, unlike LastModified, so an account with no expiry set carries the default
        /// DateTimeOffset value.
        /// </summary>
        public DateTimeOffset LicenseExpirationDate { get; set; }
    }
}
