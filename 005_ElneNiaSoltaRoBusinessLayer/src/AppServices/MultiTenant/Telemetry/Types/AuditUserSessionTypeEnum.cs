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

        Access
    }
}
