/*
 * Lists customer user license types: None, Paid and Grace, values 0 to 2.
 */
using System.ComponentModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    public enum CustomerUserLicenseTypesEnum
    {
        [Description("")]
        None,

        [Description("")]
        Paid,

        [Description("")]
        Grace
    }
}
