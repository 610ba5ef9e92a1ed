/*
 * Declares an audit row with a long Id, an optional ApplicationInstance, type and message strings,
 * and a DateTimeOffset creation date.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces
{
    public interface IAuditApplicationInstance
    {
        long Id { get; set; }

        ApplicationInstance? ApplicationInstance { get; set; }

        string? Type { get; set; }

        string? Message { get; set; }

        DateTimeOffset CreatedDate { get; set; }
    }
}
