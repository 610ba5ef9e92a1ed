/*
 * Describes one audited action inside a customer user session. It points back to the concrete
 * AuditCustomerUserSession class rather than its interface, and carries area, activity type,
 * identifier and message text.
 */
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface IAuditCustomerUserSessionAction
{
    public long Id { get; set; }
    public AuditCustomerUserSession CustomerUserSession { get; set; }
    public string ApplicationArea { get; set; }
    public string ActivityType { get; set; }
    public string Identifier { get; set; }
    public string Message { get; set; }
    public DateTimeOffset CreatedDate { get; set; }
}
