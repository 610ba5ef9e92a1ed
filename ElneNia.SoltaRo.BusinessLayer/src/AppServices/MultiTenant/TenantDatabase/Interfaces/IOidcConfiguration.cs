/*
 * OIDC configuration contract that exposes only a provider name.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface IOidcConfiguration
{
    public string ProviderName { get; set; }
}
