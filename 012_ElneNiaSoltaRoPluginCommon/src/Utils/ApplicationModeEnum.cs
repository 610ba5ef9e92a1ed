namespace ElneNia.SoltaRo.Plugin.Common.Utils
{
    /// <summary>
    /// Hosting mode. On-premises and cloud multi-tenant each have web, job app and job runner
    /// variants.
    /// </summary>
    public enum ApplicationModeEnum
    {
        None,
        OnPremWebApp,
        OnPremJobApp,
        OnPremJobRunner,
        CloudMultiTenantWebApp,
        CloudMultiTenantJobApp,
        CloudMultiTenantJobRunner
    }
}
