/*
 * Shared base for configurations of entity types that have a Name: it makes Name required, limits
 * its length to DataConstants.NameMaxLength and makes it unique.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;

/// <summary>
///     INamedModel Configuration
/// </summary>
public abstract class NamedEntityConfiguration<T> : IEntityTypeConfiguration<T>
    where T : class, IModelObject
{
    /// <summary>
    /// Overrides must call base.Configure, as the account and region configurations do, or Name
    /// loses these rules; with them in place, saving a duplicate Name fails on the unique index.
    /// </summary>
    public virtual void Configure(EntityTypeBuilder<T> builder)
    {
        builder.Property(o => o.Name).IsRequired(true).HasMaxLength(DataConstants.NameMaxLength);
        builder.HasIndex(o => o.Name).IsUnique();
    }
}
