/*
 * Converts between a Region entity and a flat entry holding name, active flag and hosting region.
 * GetDbRegion builds a new entity from the entry and carries over only those three values.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model
{
    public class RegionEntry
    {
        public RegionEntry(Region region)
        {
            // RegionId holds the region's Name, not its numeric Id.
            RegionId = region.Name;
            Name = region.Name;
            Active = region.Active;
            // Requires Settings to be non-null. A region without settings throws
            // NullReferenceException here.
            HostingRegionName = region.Settings.HostingRegionName;
        }

        public string RegionId { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public string HostingRegionName { get; set; }

        public Region GetDbRegion()
        {
            // Id is always 0 because the entry keeps no numeric id. CreatedDate and any other
            // Region members stay at their defaults.
            return new Region
            {
                Id = 0,
                Name = Name,
                Active = Active,
                Settings = new RegionSettings
                {
                    HostingRegionName = HostingRegionName
                }
            };
        }
    }
}
