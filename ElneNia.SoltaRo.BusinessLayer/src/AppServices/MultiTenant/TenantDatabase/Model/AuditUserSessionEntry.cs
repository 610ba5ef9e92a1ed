/*
 * Flattens an audited customer user session into a display entry. The entry holds the user, the
 * customer, the application instance and the session timing. The constructor requires
 * CustomerUser, its CustomerAccount and ApplicationInstance to be loaded. LastKnownClaims may be
 * missing, in which case UserName and UserEmail stay null. An open session whose last heartbeat is
 * more than ten minutes old is reported as Offline and Abandoned. This status is decided once,
 * when the entry is constructed, not when it is read.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class AuditUserSessionEntry
    {
        public AuditUserSessionEntry(AuditCustomerUserSession userSession)
        {
            SessionId = userSession.SessionId;
            UserName = userSession.CustomerUser.LastKnownClaims?.UserName;
            UserEmail = userSession.CustomerUser.LastKnownClaims?.Email;
            CustomerId = userSession.CustomerUser.CustomerAccount.CustomerId;
            CustomerName = userSession.CustomerUser.CustomerAccount.Name;
            ApplicationInstanceId = userSession.ApplicationInstance.ApplicationId;
            ApplicationInstanceName = userSession.ApplicationInstance.Name;
            StartTime = userSession.StartTime;
            EndTime = userSession.EndTime;
            HeartbeatTime = userSession.HeartbeatTime;
            Status = userSession.Status;
            CloseType = userSession.CloseType;

            // Sessions with an EndTime are never overridden. Sessions with no heartbeat are never
            // marked abandoned either.
            if (EndTime == null && HeartbeatTime != null)
                if (((DateTimeOffset) DateTime.Now - HeartbeatTime.Value).TotalMinutes > 10)
                {
                    // Example: heartbeat 11 minutes ago gives 11 > 10, so the entry shows Offline
                    // and Abandoned. The stored session itself is unchanged.
                    Status = "Offline";
                    CloseType = "Abandoned";
                }
        }

        public string SessionId { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string ApplicationInstanceId { get; set; }
        public string ApplicationInstanceName { get; set; }
        public DateTimeOffset StartTime { get; set; }
        /// <summary>
        /// DateTime drops the offset and keeps the clock time as recorded.
        /// </summary>
        public DateTime StartTimeNoZone => StartTime.DateTime;
        public DateTimeOffset? EndTime { get; set; }

        public DateTime EndTimeNoZone
        {
            get
            {
                // An open session reports DateTime.MaxValue, so it sorts after every closed
                // session in ascending order.
                if (!EndTime.HasValue) return DateTime.MaxValue;
                return EndTime.Value.DateTime;
            }
        }

        public DateTimeOffset? HeartbeatTime { get; set; }
        /// <summary>
        /// Falls back from EndTime to HeartbeatTime to StartTime. A session with no end and no
        /// heartbeat has zero duration.
        /// </summary>
        public TimeSpan? Duration => (EndTime ?? HeartbeatTime ?? StartTime) - StartTime;
        public string Status { get; set; }
        public string CloseType { get; set; }
        /// <summary>
        /// The constructor does not set ActivityEntries, so the list must be assigned before this
        /// count is read.
        /// </summary>
        public int ActivityCount => ActivityEntries.Count;
        public List<AuditUserSessionActivityEntry> ActivityEntries { get; set; }
    }
}
