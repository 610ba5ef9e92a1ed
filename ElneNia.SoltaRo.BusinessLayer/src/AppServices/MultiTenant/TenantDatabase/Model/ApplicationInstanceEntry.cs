/*
 * Flattens an ApplicationInstance entity into a row of display values. Region, SLA type and
 * service type become their names. The raw enum ids are copied alongside those names. Endpoint,
 * Status, Assigned and Active are not read from the entity: they start empty or zero, and nothing
 * in this class sets them later.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class ApplicationInstanceEntry
    {
        public ApplicationInstanceEntry(ApplicationInstance applicationInstance)
        {
            ApplicationId = applicationInstance.ApplicationId;
            Name = applicationInstance.Name;
            // A missing Region gives an empty string rather than null.
            Region = applicationInstance.Region != null ? applicationInstance.Region.Name : string.Empty;
            // The name is null when the SlaType navigation is not loaded, but SlaTypeEnum is still
            // set from the id column.
            SlaTypeName = applicationInstance.SlaType?.Name;
            ServiceTypeName = applicationInstance.ServiceType?.Name;
            SlaTypeEnum = applicationInstance.SlaTypeId;
            ServiceTypeEnum = applicationInstance.ServiceTypeId;
            // These four fields start as empty strings or zero and must be filled in after
            // construction.
            Endpoint = string.Empty;
            Status = string.Empty;
            Assigned = 0;
            Active = 0;
        }

        public string ApplicationId { get; set; }
        public string Name { get; set; }
        public string Region { get; set; }
        public string SlaTypeName { get; set; }
        public string ServiceTypeName { get; set; }
        public ApplicationSlaTypesEnum SlaTypeEnum { get; set; }
        public ApplicationServiceTypesEnum ServiceTypeEnum { get; set; }
        public string Endpoint { get; set; }
        public string Status { get; set; }
        public int Assigned { get; set; }
        public int Active { get; set; }
    }
}
