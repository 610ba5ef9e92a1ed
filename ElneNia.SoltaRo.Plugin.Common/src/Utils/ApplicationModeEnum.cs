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
        CloudMultiTenantJobRunner,
        // Modes the web app, the business layer and the plugins ask for.
        OnPrem,
        Cloud,
        Online,
        Standalone,
        ServerMode,
        WebAuthentication,
        JobRig,
        Cluster,
        SaaSMultiTenant,
        Development
    }
}
