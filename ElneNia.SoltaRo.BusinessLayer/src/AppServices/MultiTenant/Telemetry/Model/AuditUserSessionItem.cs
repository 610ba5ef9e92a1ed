using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Model
{
    /// <summary>
    /// A class used to hold user session items.
    /// </summary>
    [PublicAPI]
    public class AuditUserSessionItem
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public long Id { get; set; }
        
        /// <summary>
        /// Gets or sets the customer id.
        /// </summary>
        /// <value>The customer id.</value>
        public string CustomerId { get; set; }

        /// <summary>
        /// Gets or sets the start date.
        /// </summary>
        /// <value>The start date.</value>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Gets or sets the last update.
        /// </summary>
        /// <value>The last update.</value>
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Gets or sets the end date.
        /// </summary>
        /// <value>The end date.</value>
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Gets the duration.
        /// </summary>
        /// <value>The duration.</value>
        public TimeSpan Duration
        {
            // While the session is open EndDate is null, so the duration runs to the last update;
            // for example, a start at 10:00 with a last update at 10:25 gives 25 minutes.
            get => (EndDate ?? LastUpdate) - StartDate; 
        }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        public AuditUserSessionStatusEnum Status { get; set; }

        /// <summary>
        /// Gets or sets the type of the close.
        /// </summary>
        /// <value>The type of the close.</value>
        public AuditUserSessionCloseTypeEnum CloseType { get; set; }

        /// <summary>
        /// Gets or sets the created date.
        /// </summary>
        /// <value>The created date.</value>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        /// <value>The session id.</value>
        public string SessionId { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        /// <value>The user id.</value>
        public long UserId { get; set; }

    }
}
