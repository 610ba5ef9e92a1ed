/*
 * Holds one application instance record: its ids, name, active flag, region, SLA and service type,
 * and created and modified times. Each of the three lookups is held twice, as an object and as a
 * key property.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class ApplicationInstance : IApplicationInstance
    {
        public long Id { get; set; }
        public string ApplicationId { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }

        public Region Region { get; set; }
        /// <summary>
        /// RegionId is the key that Region refers to. SlaTypeId and ServiceTypeId are enum keys
        /// beside their lookup objects.
        /// </summary>
        public virtual long RegionId { get; set; }
        public virtual ApplicationSlaType SlaType { get; set; }
        public ApplicationSlaTypesEnum SlaTypeId { get; set; }
        public virtual ApplicationServiceType ServiceType { get; set; }
        public ApplicationServiceTypesEnum ServiceTypeId { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }
}
