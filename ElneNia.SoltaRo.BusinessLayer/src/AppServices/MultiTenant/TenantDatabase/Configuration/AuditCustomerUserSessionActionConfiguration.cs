/*
 * Maps records of actions taken within a customer user session to the
 * AuditCustomerUserSessionActions table in the settings schema, with optional Identifier and
 * Message columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;

/// <summary>
///     AuditCustomerUserSessionActionEntity Configuration
/// </summary>
public class AuditCustomerUserSessionActionConfiguration : IEntityTypeConfiguration<AuditCustomerUserSessionAction>
{
    public void Configure(EntityTypeBuilder<AuditCustomerUserSessionAction> builder)
    {
        builder.ToTable("AuditCustomerUserSessionActions", "settings");
        builder.HasKey(audit => audit.Id);
        builder.Property(audit => audit.Identifier).IsRequired(false);
        builder.Property(audit => audit.Message).IsRequired(false);

        // Each action points to one session, and the session gets no collection of actions back;
        // Restrict blocks deleting a session while actions still reference it.
        builder.HasOne(audit => audit.CustomerUserSession)
            .WithMany()
            .OnDelete(DeleteBehavior.Restrict);
    }
}
