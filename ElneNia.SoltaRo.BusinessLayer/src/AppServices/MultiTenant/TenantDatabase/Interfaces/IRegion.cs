/*
 * Region record that takes Id and Name from IModelObject and adds an active flag and a
 * RegionSettings object.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

public interface IRegion : IModelObject
{
    public bool Active { get; set; }
    public RegionSettings Settings { get; set; }
}
