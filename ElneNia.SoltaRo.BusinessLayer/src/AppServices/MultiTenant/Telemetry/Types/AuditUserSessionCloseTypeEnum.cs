namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types
{
    /// <summary>
    /// None (0) is the default while a session is still open.
    /// </summary>
    public enum AuditUserSessionCloseTypeEnum
    {
        None,

        /// <summary>
        /// The user's session was closed through a normal process.
        /// </summary>
        Clean,

        /// <summary>
        /// The user's session was abandoned, likely resulting from a browser or system crash.
        /// </summary>
        Abandoned
    }
}
