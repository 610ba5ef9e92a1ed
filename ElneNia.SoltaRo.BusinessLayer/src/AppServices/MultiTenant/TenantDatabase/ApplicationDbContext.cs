/*
 * Maps a tenant database for Entity Framework Core on SQL Server: enum-backed lookup tables,
 * regions, application instances, customer accounts and users, and several audit tables.
 * OnModelCreating builds the model by giving each lookup table its table name and then seeding it
 * from its enum. The remaining entities get their own configuration classes. The context is built
 * either from injected options or from a raw connection string, which OnConfiguring applies only
 * when no provider was already set. Before an asynchronous save, UpdateTimestamps stamps creation
 * or modification times on entities implementing ITrackedObject.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase
{
    public class ApplicationDbContext : DbContext
    {
        /// <summary>
        /// Null when the options constructor is used; read in OnConfiguring only if the options
        /// carry no provider.
        /// </summary>
        private readonly string _connectionString;

        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// For callers that have no injected options; the context then configures SQL Server itself
        /// in OnConfiguring.
        /// </summary>
        public ApplicationDbContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Each lookup entity is mapped to the table named by the string and paired with its
            // enum type.
            builder.ApplyConfiguration(new LookupEntityConfiguration<ApplicationServiceType, ApplicationServiceTypesEnum>("ApplicationServiceTypes"));
            builder.ApplyConfiguration(new LookupEntityConfiguration<ApplicationSlaType, ApplicationSlaTypesEnum>("ApplicationSlaTypes"));
            builder.ApplyConfiguration(new LookupEntityConfiguration<AuditJobExecutionCallerType, AuditJobExecutionCallerTypesEnum>("AuditJobExecutionCallerTypes"));
            builder.ApplyConfiguration(new LookupEntityConfiguration<CustomerAccountSlaType, CustomerAccountSlaTypesEnum>("CustomerAccountSlaTypes"));
            builder.ApplyConfiguration(new LookupEntityConfiguration<CustomerUserLicenseType, CustomerUserLicenseTypesEnum>("CustomerUserLicenseTypes"));
            builder.ApplyConfiguration(new LookupEntityConfiguration<CustomerUserRoleType, CustomerUserRoleTypesEnum>("CustomerUserRoleTypes"));

            builder.ApplyConfiguration(new RegionConfiguration());
            builder.ApplyConfiguration(new ApplicationInstanceConfiguration());
            builder.ApplyConfiguration(new CustomerAccountConfiguration());
            builder.ApplyConfiguration(new CustomerUserConfiguration());
            builder.ApplyConfiguration(new AuditApplicationInstanceConfiguration());
            builder.ApplyConfiguration(new AuditCustomerUserSessionConfiguration());
            builder.ApplyConfiguration(new AuditCustomerUserSessionActionConfiguration());
            builder.ApplyConfiguration(new AuditJobExecutionConfiguration());

            // The lambda converts an enum value into its lookup entity through an explicit
            // conversion operator on the entity type, and is passed to SeedEnumValues as that
            // conversion.
            builder.SeedEnumValues<ApplicationServiceType, ApplicationServiceTypesEnum>((e) => (ApplicationServiceType)e);
            builder.SeedEnumValues<ApplicationSlaType, ApplicationSlaTypesEnum>((e) => (ApplicationSlaType)e);
            builder.SeedEnumValues<AuditJobExecutionCallerType, AuditJobExecutionCallerTypesEnum>((e) => (AuditJobExecutionCallerType)e);
            builder.SeedEnumValues<CustomerAccountSlaType, CustomerAccountSlaTypesEnum>((e) => (CustomerAccountSlaType)e);
            builder.SeedEnumValues<CustomerUserLicenseType, CustomerUserLicenseTypesEnum>((e) => (CustomerUserLicenseType)e);
            builder.SeedEnumValues<CustomerUserRoleType, CustomerUserRoleTypesEnum>((e) => (CustomerUserRoleType)e);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
            // IsConfigured is true when the options already chose a provider, so the stored
            // connection string is used only when none was set, as with the string constructor.
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseSqlServer(_connectionString);
        }

        public DbSet<ApplicationInstance> ApplicationInstances { get; set; }
        public DbSet<CustomerAccount> CustomerAccounts { get; set; }
        public DbSet<CustomerUser> CustomerUsers { get; set; }
        public DbSet<AuditApplicationInstance> AuditApplicationInstances { get; set; }
        public DbSet<AuditCustomerUserSession> AuditCustomerUserSessions { get; set; }
        public DbSet<AuditCustomerUserSessionAction> AuditCustomerUserSessionActions { get; set; }
        public DbSet<AuditJobExecution> AuditJobExecutions { get; set; }
        public DbSet<ApplicationServiceType> ApplicationServiceTypes { get; set; }
        public DbSet<ApplicationSlaType> ApplicationSlaTypes { get; set; }
        public DbSet<AuditJobExecutionCallerType> AuditJobExecutionCallerTypes { get; set; }
        public DbSet<CustomerAccountSlaType> CustomerAccountSlaTypes { get; set; }
        public DbSet<CustomerUserLicenseType> CustomerUserLicenseTypes { get; set; }
        public DbSet<CustomerUserRoleType> CustomerUserRoleTypes { get; set; }
        public DbSet<Region> Regions { get; set; }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            // Timestamps are set before the base save, so the changed date columns are detected
            // and written in the same save.
            UpdateTimestamps();
            return await base.SaveChangesAsync(cancellationToken);
        }

        public void UpdateTimestamps()
        {
            // Only entries being inserted or updated are touched; deleted and unchanged entries
            // keep their dates.
            foreach (var entry in ChangeTracker.Entries().Where(x => x != null && x.Entity is ITrackedObject && x.State is EntityState.Added or EntityState.Modified))
            {
                ITrackedObject trackedObject = entry.Entity as ITrackedObject;
                if (trackedObject != null)
                {
                    // A new row gets a UTC creation time and LastModified cleared, so it reads as
                    // never modified even if the caller had set a value.
                    if (entry.State == EntityState.Added)
                    {
                        trackedObject.CreatedDate = DateTime.UtcNow;
                        trackedObject.LastModified = null;
                    }

                    // An entry is either Added or Modified, so it takes only one branch; an update
                    // refreshes LastModified and leaves CreatedDate unchanged.
                    if (entry.State == EntityState.Modified)
                    {
                        trackedObject.LastModified = DateTime.UtcNow;
                    }
                }
            }
        }
    }
}
