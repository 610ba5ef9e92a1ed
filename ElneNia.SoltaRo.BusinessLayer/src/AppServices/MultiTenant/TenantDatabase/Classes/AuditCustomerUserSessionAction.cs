/*
 * Holds one activity entry for an audited user session: area, activity type, identifier, message
 * and creation time. The entry is tied to the session row by CustomerUserSessionId.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class AuditCustomerUserSessionAction : IAuditCustomerUserSessionAction
    {
        public AuditCustomerUserSessionAction()
        {
        }

        public AuditCustomerUserSessionAction(AuditUserSessionItem userSession, AuditUserSessionActivityItem activityItem)
        {
            // The session id is filled from userSession.Id.
            CustomerUserSessionId = userSession.Id;
            // Only Identifier and Message come from the activity item. Id, ApplicationArea,
            // ActivityType and CreatedDate keep their defaults after this constructor.
            Identifier = activityItem.Identifier;
            Message = activityItem.Message;
        }

        public long Id { get; set; }
        /// <summary>
        /// A numeric key to the session row, not the string SessionId used by the audit service.
        /// </summary>
        public virtual long CustomerUserSessionId { get; set; }
        public AuditCustomerUserSession CustomerUserSession { get; set; }
        public string ApplicationArea { get; set; }
        public string ActivityType { get; set; }
        public string Identifier { get; set; }
        public string Message { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
    }
}
