/*
 * Holds one region: id, name, active flag, settings, and created and modified times.
 * RegionSettings carries only a hosting region name.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Dtos;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class Region : IRegion
    {
        public Region()
        {
            // Supplies empty settings so a new region never starts with null Settings.
            Settings = new RegionSettings();
        }

        public Region(RegionDto region)
        {
            // Copies id, name, active flag and settings from the DTO, and CreatedDate and
            // LastModified keep their defaults. Settings takes the DTO's value as is, without the
            // empty default the other constructor supplies.
            Id = region.Id;
            Name = region.Name;
            Active = region.Active;
            Settings = region.Settings;
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public RegionSettings Settings { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }

    public class RegionSettings : IRegionSettings
    {
        public string HostingRegionName { get; set; }

        public RegionSettings()
        {

        }
    }
}
