/*
 * Flattens an application-instance audit row into display fields. The instance's id, name and
 * region name are copied onto the entry next to the audit type, message and timestamp.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class AuditApplicationInstanceEntry
    {
        public AuditApplicationInstanceEntry(AuditApplicationInstance auditApplicationInstance)
        {
            // Requires the ApplicationInstance navigation to be loaded. A null navigation throws
            // NullReferenceException here.
            ApplicationInstanceId = auditApplicationInstance.ApplicationInstance.ApplicationId;
            ApplicationInstanceName = auditApplicationInstance.ApplicationInstance.Name;
            // Also requires ApplicationInstance.Region to be loaded. It is not null-checked.
            RegionName = auditApplicationInstance.ApplicationInstance.Region.Name;
            Type = auditApplicationInstance.Type;
            Message = auditApplicationInstance.Message;
            CreatedDate = auditApplicationInstance.CreatedDate;
        }

        public string RegionName { get; set; }
        public string ApplicationInstanceName { get; set; }
        public string ApplicationInstanceId { get; set; }
        public string Type { get; set; }
        public string? Message { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
    }
}
