namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types
{
    /// <summary>
    /// None (0) means no result has been recorded yet.
    /// </summary>
    public enum AuditJobExecutionStatusEnum
    {
        None,

        /// <summary>
        /// A successful run of at least one job.
        /// </summary>
        Success,

        /// <summary>
        /// An unsuccessful run of a job.
        /// </summary>
        Failure
    }
}
