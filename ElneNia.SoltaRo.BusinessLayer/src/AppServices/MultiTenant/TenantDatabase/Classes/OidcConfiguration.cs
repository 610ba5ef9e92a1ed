/*
 * Holds an account's OIDC settings: the provider name, set by the only constructor, and an auth
 * tenant id, which that constructor leaves null.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class OidcConfiguration : IOidcConfiguration
    {
        public OidcConfiguration(string providerName)
        {
            ProviderName = providerName;
        }

        public string ProviderName { get; set; }
        public string AuthTenantId { get; set; }
    }
}
