/*
 * Declares an application instance record that adds, on top of IModelObject and ITrackedObject, an
 * application id, an active flag, an optional Region, and SLA and service type enums.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces
{
    public interface IApplicationInstance : IModelObject, ITrackedObject
    {
        string ApplicationId { get; set; }

        bool Active { get; set; }

        Region? Region { get; set; }

        ApplicationSlaTypesEnum SlaTypeId { get; set; }

        ApplicationServiceTypesEnum ServiceTypeId { get; set; }
    }
}
