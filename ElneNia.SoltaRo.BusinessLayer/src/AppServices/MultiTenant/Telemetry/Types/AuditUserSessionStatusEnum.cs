namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types
{
    /// <summary>
    /// None (0) means no status has been set.
    /// </summary>
    public enum AuditUserSessionStatusEnum
    {
        None,

        /// <summary>
        /// The user's session is currently in "online" or "running" mode.
        /// </summary>
        Online,

        /// <summary>
        /// The user's session is currently offline or stopped.
        /// </summary>
        Offline
    }
}
