/*
 * Derives from DbCommandInterceptor without overriding any member, so commands pass through the
 * base behaviour.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interceptors
{
    public class TrackedObjectInterceptor : DbCommandInterceptor
    {
    }
}
