namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types
{
    /// <summary>
    /// None (0) means no state has been recorded yet.
    /// </summary>
    public enum AuditJobExecutionRunningStateEnum
    {
        None,

        /// <summary>
        /// The job execution is currently running.
        /// </summary>
        Running,

        /// <summary>
        /// The job execution is complete.
        /// </summary>
        Complete
    }
}
