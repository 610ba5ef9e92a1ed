/*
 * Lists customer user roles as combinable flags.
 */
using System;
using System.ComponentModel;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums
{
    /// <summary>
    /// With the implicit values None 0, App 1, Config 2 and Full 3, Full equals App | Config, so
    /// HasFlag(App) and HasFlag(Config) both hold for Full.
    /// </summary>
    [Flags]
    public enum CustomerUserRoleTypesEnum
    {
        [Description("Customer user has no application access.")]
        None,

        [Description("Customer user with application-only role access.")]
        App,

        [Description("Customer user with configuration-only role access.")]
        Config,

        [Description("Customer user with access to all roles (e.g., App, Config).")]
        Full
    }
}
