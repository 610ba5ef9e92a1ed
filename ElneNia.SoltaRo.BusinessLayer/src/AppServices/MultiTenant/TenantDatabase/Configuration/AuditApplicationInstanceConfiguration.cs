/*
 * Maps AuditApplicationInstance rows to the "AuditApplicationInstances" table in the "settings"
 * schema. Type is limited to 50 characters and Message may be null. Each audit row points to one
 * ApplicationInstance, and that instance cannot be deleted while audit rows reference it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration
{
    public class
        AuditApplicationInstanceConfiguration : IEntityTypeConfiguration<AuditApplicationInstance>
    {
        public void Configure(EntityTypeBuilder<AuditApplicationInstance> builder)
        {
            builder.ToTable("AuditApplicationInstances", "settings");
            builder.HasKey(audit => audit.Id);
            builder.Property(audit => audit.Type).HasMaxLength(50);
            builder.Property(audit => audit.Message).IsRequired(false);
            // With Restrict, audit rows must be removed before their ApplicationInstance can be
            // deleted.
            builder.HasOne(appInstance => appInstance.ApplicationInstance).WithMany().OnDelete(DeleteBehavior.Restrict);
        }
    }
}
