/*
 * Maps regions to the Regions table in the settings schema and stores each region's owned Settings
 * object as a JSON column in its row. It then applies the shared required, unique Name rules from
 * NamedEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;

/// <summary>
///     Region Configuration
/// </summary>
public class RegionConfiguration : NamedEntityConfiguration<Region>
{
    public override void Configure(EntityTypeBuilder<Region> builder)
    {
        builder.ToTable("Regions", "settings");
        builder.HasKey(region => region.Id);

        builder.OwnsOne(customerAccount => customerAccount.Settings,
            settingsNavigationBuilder => { settingsNavigationBuilder.ToJson(); });
        
        // Adds the Name constraints from the base class to this builder.
        base.Configure(builder);
    }
}
