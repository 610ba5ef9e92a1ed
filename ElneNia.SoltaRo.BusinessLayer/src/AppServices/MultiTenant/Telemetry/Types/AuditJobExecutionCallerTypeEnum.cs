namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types
{
    /// <summary>
    /// None (0) is the default when the source of a run is unknown.
    /// </summary>
    public enum AuditJobExecutionCallerTypeEnum
    {
        None,

        /// <summary>
        /// Execution was executed by a user from an application area.
        /// </summary>
        User,

        /// <summary>
        /// Execution was executed by a schedule.
        /// </summary>
        Schedule,

        /// <summary>
        /// Execution was executed by an API call.
        /// </summary>
        Api
    }
}
