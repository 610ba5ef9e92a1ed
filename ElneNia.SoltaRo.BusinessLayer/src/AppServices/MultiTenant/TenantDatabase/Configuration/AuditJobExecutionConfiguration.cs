/*
 * Maps job execution audit rows to the AuditJobExecutions table in the settings schema. Each run
 * is identified by a unique ExecutionId, and its status, caller and error fields are optional. The
 * counters and caller type fall back to database defaults when they are not supplied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Configuration;

/// <summary>
///     AuditJobExecution Configuration
/// </summary>
public class AuditJobExecutionConfiguration : IEntityTypeConfiguration<AuditJobExecution>
{
    public void Configure(EntityTypeBuilder<AuditJobExecution> builder)
    {
        builder.ToTable("AuditJobExecutions", "settings");

        builder.HasKey(audit => audit.Id);

        // ExecutionId is required and unique, so inserting the same execution twice as a new row
        // fails on save; later progress has to be written to the existing row.
        builder.Property(audit => audit.ExecutionId).IsRequired(true);
        builder.HasIndex(audit => audit.ExecutionId).IsUnique();
        builder.Property(audit => audit.ExecutionStatus).IsRequired(false);
        builder.Property(audit => audit.ExecutionRunningState).IsRequired(false);

        builder.Property(audit => audit.CallerName).IsRequired(false);
        builder.Property(audit => audit.CustomerId).IsRequired(false);
        builder.Property(audit => audit.ErrorDetails).IsRequired(false);
        builder.Property(audit => audit.JobStatus).IsRequired(false);
        
        // EF Core leaves a column out of the insert when the property still holds its CLR default,
        // and the database default applies then. A new row left unset therefore starts with zero
        // jobs, successes and failures, and CallerTypeId falls back to None.
        builder.Property(audit => audit.JobCount).HasDefaultValue(0);
        builder.Property(audit => audit.SuccessCount).HasDefaultValue(0);
        builder.Property(audit => audit.FailureCount).HasDefaultValue(0);
        builder.Property(audit => audit.CallerTypeId).HasDefaultValue(AuditJobExecutionCallerTypesEnum.None);

        // CreatedDate is produced by UtcNowValueGenerator only when the row is added, not on later
        // updates.
        builder.Property(audit => audit.CreatedDate).HasValueGenerator<UtcNowValueGenerator>().ValueGeneratedOnAdd();
    }
}
