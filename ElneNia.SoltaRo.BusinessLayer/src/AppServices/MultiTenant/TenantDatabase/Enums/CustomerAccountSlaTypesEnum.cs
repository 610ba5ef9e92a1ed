/*
 * Lists customer account SLA types with Description text; None, value 0, is the default for an
 * unset field.
 */
using System.ComponentModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    public enum CustomerAccountSlaTypesEnum
    {
        [Description("No defined customer SLA.")]
        None,

        [Description("Paying customer SLA.")]
        Paid,

        [Description("Trial customer SLA.")]
        Trial,

        [Description("Demo provider-related SLA.")]
        Demo,

        [Description("Development-related SLA.")]
        Development
    }
}
