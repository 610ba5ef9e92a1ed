/*
 * Maps customer accounts to the CustomerAccounts table in the settings schema, then hands off to
 * NamedEntityConfiguration for the shared Name rules. Each account has a unique CustomerId and
 * licensing and access flags that default to off. Its OIDC configuration is stored as JSON in the
 * same row, and it links to a region, a web application and a function application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;

/// <summary>
///     CustomerAccount Configuration
/// </summary>
public class CustomerAccountConfiguration : NamedEntityConfiguration<CustomerAccount>
{
    public override void Configure(EntityTypeBuilder<CustomerAccount> builder)
    {
        builder.ToTable("CustomerAccounts", "settings");
        builder.HasKey(customerAccount => customerAccount.Id);

        // CustomerId is mandatory, capped at 75 characters and unique, so no two accounts may
        // share it; a duplicate fails on save.
        builder.Property(customerAccount => customerAccount.CustomerId).IsRequired(true).HasMaxLength(75);
        builder.HasIndex(customerAccount => customerAccount.CustomerId).IsUnique();
        builder.Property(customerAccount => customerAccount.LicenseKey).IsRequired(false);

        // At the database level, access, licensing and writeback default to false, SLA type to
        // None and UserCount to 0, so a new account stays disabled until these are set.
        builder.Property(customerAccount => customerAccount.AccessEnabled).HasDefaultValue(false);
        builder.Property(customerAccount => customerAccount.LicenseEnabled).HasDefaultValue(false);
        builder.Property(customerAccount => customerAccount.SlaTypeId)
            .HasDefaultValue(CustomerAccountSlaTypesEnum.None);
        builder.Property(customerAccount => customerAccount.UserCount).HasDefaultValue(0);
        builder.Property(customerAccount => customerAccount.WritebackEnabled).HasDefaultValue(false);

        // ToJson stores the owned OidcConfiguration as a single JSON column in the
        // CustomerAccounts row instead of in a separate table.
        builder.OwnsOne(customerAccount => customerAccount.OidcConfiguration,
            settingsNavigationBuilder => { settingsNavigationBuilder.ToJson(); });

        // Restrict on each of the three links blocks deleting a region or application while an
        // account still references it.
        builder.HasOne(customerAccount => customerAccount.Region)
            .WithMany()
            .OnDelete(DeleteBehavior.Restrict);
        
        builder.HasOne(customerAccount => customerAccount.WebApplication)
            .WithMany()
            .OnDelete(DeleteBehavior.Restrict);
        
        builder.HasOne(customerAccount => customerAccount.FunctionApplication)
            .WithMany()
            .OnDelete(DeleteBehavior.Restrict);

        // Adds the inherited required, length-limited, unique Name to this builder; without the
        // call those rules would be missing for accounts.
        base.Configure(builder);
    }
}
