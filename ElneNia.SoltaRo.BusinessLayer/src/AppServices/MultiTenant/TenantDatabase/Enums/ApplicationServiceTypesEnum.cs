/*
 * Lists application service types, each with Description text that can be read by reflection;
 * None, value 0, marks something that is not a service.
 */
using System.ComponentModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    public enum ApplicationServiceTypesEnum
    {
        [Description("Not a service.")]
        None,

        [Description("Web App service.")]
        WebApp,

        [Description("Function service.")]
        Function,

        [Description("Storage service.")]
        Storage,

        [Description("Email service.")]
        Email,

        [Description("Job Rig.")]
        JobRig
    }
}
