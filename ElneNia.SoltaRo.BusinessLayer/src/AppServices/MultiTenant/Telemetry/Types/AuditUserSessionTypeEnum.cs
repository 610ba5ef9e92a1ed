namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types
{
    /// <summary>
    /// Kind of audited action; None (0) is the default.
    /// </summary>
    public enum AuditUserSessionTypeEnum
    {
        None,

        Create,

        Update,

        Delete,

        Access,

        LogOn,

        LogOff,

        // Other names the callers use for the same actions.
        Created = Create,
        Deleted = Delete,
        Save = Update,
        Saved = Update,
        Open = Access,
        Opened = Access
    }
}
