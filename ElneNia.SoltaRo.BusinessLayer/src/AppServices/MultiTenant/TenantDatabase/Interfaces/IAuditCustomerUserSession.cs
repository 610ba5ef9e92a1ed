/*
 * Describes the audit record of one customer user session: it links a customer user and an
 * application instance, has a required start time, optional end and heartbeat times, and free-text
 * status and close-type strings.
 */
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface IAuditCustomerUserSession
{
    public long Id { get; set; }
    public string SessionId { get; set; }
    public CustomerUser CustomerUser { get; set; }
    public ApplicationInstance ApplicationInstance { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public DateTimeOffset? HeartbeatTime { get; set; }
    public string Status { get; set; }
    public string CloseType { get; set; }
    public DateTimeOffset CreatedDate { get; set; }
}
