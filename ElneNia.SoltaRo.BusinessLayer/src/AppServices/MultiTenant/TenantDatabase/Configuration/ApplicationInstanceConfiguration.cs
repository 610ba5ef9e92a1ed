/*
 * Maps the ApplicationInstance entity to the "ApplicationInstances" table in the "settings" schema
 * using the EF Core fluent API. ApplicationId is required, limited to 75 characters and unique.
 * The service and SLA type columns default to None. Each instance links to one Region, and that
 * region cannot be deleted while instances still reference it. Once these rules are set, the
 * builder goes to the base NamedEntityConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration
{
    public class
        ApplicationInstanceConfiguration : NamedEntityConfiguration<ApplicationInstance>
    {
        public override void Configure(EntityTypeBuilder<ApplicationInstance> builder)
        {
            builder.ToTable("ApplicationInstances", "settings");
            builder.HasKey(appInstance => appInstance.Id);
            builder.Property(appInstance => appInstance.ApplicationId).IsRequired().HasMaxLength(75);
            // The unique index rejects a second row that has the same ApplicationId when the
            // database is written to, not when the object is built.
            builder.HasIndex(appInstance => appInstance.ApplicationId).IsUnique();
            builder.Property(appInstance => appInstance.ServiceTypeId).HasDefaultValue(ApplicationServiceTypesEnum
                .None);
            builder.Property(appInstance => appInstance.SlaTypeId)
                .HasDefaultValue(ApplicationSlaTypesEnum.None);
            // WithMany() without an argument means Region has no collection navigation back to its
            // instances. Restrict makes deleting a referenced Region fail instead of cascading to
            // its instances.
            builder.HasOne(appInstance => appInstance.Region).WithMany().OnDelete(DeleteBehavior.Restrict);

            // Runs after the entity-specific rules, so any setting the base class applies to the
            // same property is applied last.
            base.Configure(builder);
        }
    }
}
