/*
 * Holds one user session audit row, identified by the string SessionId and linked to a customer
 * user and an application instance, each by id and by object. It also carries start, end and
 * heartbeat times and status and close-type strings.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class AuditCustomerUserSession : IAuditCustomerUserSession
    {
        public long Id { get; set; }
        public string SessionId { get; set; }
        public virtual long CustomerUserId { get; set; }
        public CustomerUser CustomerUser { get; set; }
        public virtual long ApplicationInstanceId { get; set; }
        public ApplicationInstance ApplicationInstance { get; set; }
        public DateTimeOffset StartTime { get; set; }
        /// <summary>
        /// EndTime and HeartbeatTime are nullable, so a row can exist before either is set.
        /// </summary>
        public DateTimeOffset? EndTime { get; set; }
        public DateTimeOffset? HeartbeatTime { get; set; }
        public string Status { get; set; }
        public string CloseType { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
    }
}
