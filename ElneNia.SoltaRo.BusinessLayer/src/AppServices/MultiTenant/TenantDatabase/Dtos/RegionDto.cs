/*
 * A plain settable carrier for a region's fields that implements IRegion. Settings may be null,
 * and LastModified is null until the region is first modified.
 */
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Dtos
{
    public class RegionDto : IRegion
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public RegionSettings? Settings { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }
}
