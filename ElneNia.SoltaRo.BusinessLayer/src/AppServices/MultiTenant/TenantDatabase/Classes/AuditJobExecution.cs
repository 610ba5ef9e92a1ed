/*
 * Holds the audit row for one job execution: customer and execution ids, job name, start and
 * optional end date, caller type and name, status texts, step counts, error details and created
 * and modified times.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Classes
{
    public class AuditJobExecution : IAuditJobExecution
    {
        public AuditJobExecution()
        {
        }

        public long Id { get; set; }
        public string CustomerId { get; set; }
        public string ExecutionId { get; set; }
        public string JobName { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        /// <summary>
        /// Stored as the enum itself, whereas the job, running and execution states are kept as
        /// strings.
        /// </summary>
        public AuditJobExecutionCallerTypesEnum CallerTypeId { get; set; }
        public string CallerName { get; set; }
        public string JobStatus { get; set; }
        public string ExecutionRunningState { get; set; }
        public string ExecutionStatus { get; set; }
        public int JobCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public string ErrorDetails { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }
}
