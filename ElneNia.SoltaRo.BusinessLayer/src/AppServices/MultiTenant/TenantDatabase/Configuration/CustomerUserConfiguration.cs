/*
 * Maps customer users to the CustomerUsers table in the settings schema, each user belonging to
 * one customer account. Access, license type and role default to off or None, and the creation
 * time is generated on insert. The last known claims are kept as JSON inside the user row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;

/// <summary>
///     CustomerUser Configuration
/// </summary>
public class CustomerUserConfiguration : IEntityTypeConfiguration<CustomerUser>
{
    public void Configure(EntityTypeBuilder<CustomerUser> builder)
    {
        builder.ToTable("CustomerUsers", "settings");
        builder.HasKey(customerUser => customerUser.Id);
        // RegistrationEmail length is capped by DataConstants.EmailAddressMaxLength, but the
        // property is not marked required here.
        builder.Property(customerUser => customerUser.RegistrationEmail).HasMaxLength(DataConstants.EmailAddressMaxLength);
        builder.Property(customerUser => customerUser.AccessEnabled).HasDefaultValue(false);
        builder.Property(customerUser => customerUser.LicenseTypeId).HasDefaultValue(CustomerUserLicenseTypesEnum.None);
        builder.Property(customerUser => customerUser.RoleTypeId).HasDefaultValue(CustomerUserRoleTypesEnum.None);
        // UtcNowValueGenerator supplies CreatedDate on add when it is unset, so inserts through EF
        // Core send a generated value instead of relying on the database default.
        builder.Property(customerUser => customerUser.CreatedDate).HasDefaultValue(DateTimeOffset.UtcNow)
            .HasValueGenerator<UtcNowValueGenerator>();
        
        builder.OwnsOne(customerUser => customerUser.LastKnownClaims,
            settingsNavigationBuilder => { settingsNavigationBuilder.ToJson(); });
        
        // Restrict prevents deleting an account that still has users, and WithMany() gives the
        // account no collection of users.
        builder.HasOne(customerUser => customerUser.CustomerAccount)
            .WithMany()
            .OnDelete(DeleteBehavior.Restrict);        
    }
}
