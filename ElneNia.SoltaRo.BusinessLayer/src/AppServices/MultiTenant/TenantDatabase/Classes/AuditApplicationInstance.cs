/*
 * Holds one audit entry for an application instance: a type string, a message and a creation time.
 * It links to the instance through ApplicationInstanceId and the ApplicationInstance property.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class AuditApplicationInstance : IAuditApplicationInstance
    {
        public long Id { get; set; }
        public virtual long ApplicationInstanceId { get; set; }
        public ApplicationInstance ApplicationInstance { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
    }
}
