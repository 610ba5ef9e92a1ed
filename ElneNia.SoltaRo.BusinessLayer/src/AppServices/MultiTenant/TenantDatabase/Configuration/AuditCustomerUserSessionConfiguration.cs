/*
 * Maps customer user session audit rows to the AuditCustomerUserSessions table in the settings
 * schema, keyed by Id and looked up by a unique session identifier. Start and creation times come
 * from a value generator, and each row links to one customer user and one application instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;

/// <summary>
///     AuditCustomerUserSession Configuration
/// </summary>
public class AuditCustomerUserSessionConfiguration : IEntityTypeConfiguration<AuditCustomerUserSession>
{
    public void Configure(EntityTypeBuilder<AuditCustomerUserSession> builder)
    {
        builder.ToTable("AuditCustomerUserSessions", "settings");
        builder.HasKey(audit => audit.Id);

        // SessionId must be present and at most 75 characters, and the unique index makes a second
        // row with the same SessionId fail when it is saved.
        builder.Property(audit => audit.SessionId).IsRequired().HasMaxLength(75);
        builder.HasIndex(audit => audit.SessionId).IsUnique();

        builder.Property(audit => audit.CloseType).IsRequired(false);

        // UtcNowValueGenerator fills StartTime and CreatedDate when the entity is added with the
        // property still at its default value, so callers need not set them.
        builder.Property(audit => audit.StartTime).HasValueGenerator<UtcNowValueGenerator>();
        builder.Property(audit => audit.CreatedDate).HasValueGenerator<UtcNowValueGenerator>();

        // Both links use Restrict, so a customer user or application instance can't be deleted
        // while sessions still reference it; WithMany() leaves no collection on those entities.
        builder.HasOne(audit => audit.CustomerUser)
            .WithMany()
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(audit => audit.ApplicationInstance)
            .WithMany()
            .OnDelete(DeleteBehavior.Restrict);
    }
}
