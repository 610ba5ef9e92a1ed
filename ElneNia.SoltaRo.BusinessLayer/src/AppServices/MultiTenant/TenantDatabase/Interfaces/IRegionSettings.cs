/*
 * Per-region settings that hold only the hosting region name.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface IRegionSettings
{
    public string HostingRegionName { get; set; }
}
