/*
 * Copies one user-session action's area, type, identifier, optional message and timestamp into a
 * display entry.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class AuditUserSessionActivityEntry
    {
        public AuditUserSessionActivityEntry(AuditCustomerUserSessionAction userSessionAction)
        {
            ApplicationArea = userSessionAction.ApplicationArea;
            ActivityType = userSessionAction.ActivityType;
            Identifier = userSessionAction.Identifier;
            Message = userSessionAction.Message;
            CreatedDate = userSessionAction.CreatedDate;
        }

        public string ApplicationArea { get; set; }
        public string ActivityType { get; set; }
        public string Identifier { get; set; }
        public string? Message { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
    }
}
