/*
 * Lists application SLA types with Description text; the names match CustomerAccountSlaTypesEnum's
 * in the same order, so values 0 through 4 line up between the two enums.
 */
using System.ComponentModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    public enum ApplicationSlaTypesEnum
    {
        [Description("Application that has no defined SLA's.")]
        None,

        [Description("Application that is supporting paying customer SLA's.")]
        Paid,

        [Description("Application that is supporting customer trial SLA's.")]
        Trial,

        [Description("Application that is supporting demo environment SLA's.")]
        Demo,

        [Description("Application that is supporting development environment SLA's.")]
        Development
    }
}
