using JetBrains.Annotations;
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Model
{
    /// <summary>
    /// A class used to hold user session activity items.
    /// </summary>
    [PublicAPI]
    public class AuditUserSessionActivityItem
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the user session id.
        /// </summary>
        /// <value>The user session id.</value>
        public long UserSessionId { get; set; }

        /// <summary>
        /// Gets or sets the area.
        /// </summary>
        /// <value>The area.</value>
        public AuditUserSessionAreaEnum Area { get; set; }

        /// <summary>
        /// Gets or sets the activity.
        /// </summary>
        /// <value>The activity.</value>
        public AuditUserSessionTypeEnum Type { get; set; }

        /// <summary>
        /// A string used to identify an activity instance.
        /// </summary>
        /// <value>The identifier.</value>
        public string Identifier { get; set; }

        /// <summary>
        /// A message describing the current activity.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the created date.
        /// </summary>
        /// <value>The created date.</value>
        public DateTime CreatedDate { get; set; }
    }
}
